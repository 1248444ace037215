/*
 * Maps each state type to a constructor lambda and builds states on demand. Each Make call creates
 * a new instance, so VideoStreamingState also gets a fresh media player from makeMediaFilePlayer
 * every time.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Inputs.MediaFilePlayer;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class StateFactory : IStateFactory
    {
        private readonly Dictionary<Type, Func<IState>> _factoryMethods;

        public StateFactory(Func<IMediaFilePlayer> makeMediaFilePlayer, IUncompressedVideoFrameFactory uncompressedVideoFrameFactory)
        {
            _factoryMethods = new Dictionary<Type, Func<IState>>();

            Add(() => new BlackScreenState());
            Add(() => new NullState());
            Add(() => new DisconnectedState());
            Add(() => new InactiveState());
            Add(() => new MirroringState());
            Add(() => new VideoStreamingState(makeMediaFilePlayer()));
            Add(() => new PhotoSharingState(uncompressedVideoFrameFactory));
        }

        private void Add<T>(Func<T> make) where T : IState
        {
            // Wrapped in a lambda because T is not constrained to a class, so Func<T> cannot
            // convert to Func<IState>. A type registered twice makes Dictionary.Add throw.
            _factoryMethods.Add(typeof(T), () => make());
        }

        public IState Make<T>() where T : IState
        {
            Type type = typeof(T);
            Func<IState> factoryMethod;
            // The lookup uses the exact type, so requesting a base class or interface fails.
            if (_factoryMethods.TryGetValue(type, out factoryMethod))
            {
                return factoryMethod();
            }

            throw new InvalidOperationException($"Don't know how to create '{type}'");
        }
    }
}
