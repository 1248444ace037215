/*
 * Makes a model for the given ConnectionInfo, and ReleaseModel hands it back when the caller is
 * finished.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IModelFactory
    {
        IModel MakeModel(ConnectionInfo connectionInfo);

        void ReleaseModel(IModel model);
    }
}
