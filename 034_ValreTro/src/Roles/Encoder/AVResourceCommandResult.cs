/*
 * Extends the command result with a public field carrying an audio/video resource.
 */
using ValreTro.Net;
using static ValreTro.Threading.ActiveObjectUsingTasks;

namespace ValreTro.Roles.Encoder
{
    public class AVResourceCommandResult : CommandResult
    {
        public IAVResource avResource;
    }
}
