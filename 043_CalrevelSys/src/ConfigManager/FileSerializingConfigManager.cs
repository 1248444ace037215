/*
 * Keeps one cached config, loaded lazily from a file through IFileSerializer and replaced by the
 * supplied default when the file is missing or fails to load; the cache then holds that default
 * instance itself. Config and EditConfig both work under one lock and hand callers clones. Edits
 * run on the cached instance and are rolled back to a pre-edit clone unless the callback reports a
 * change, in which case the config is saved and ConfigChanged is raised outside the lock.
 */
using System;
using FENVAVEL.Logging;

namespace Calrevel.Sys.ConfigManager
{
    public class FileSerializingConfigManager<T> : IConfigManager<T> where T : class, ICloneable
    {
        private readonly IFileSerializer _fileSerializer;
        private readonly string _filename;
        private readonly T _defaultConfig;
        private readonly object _configLock;

        private static readonly TraceQueue Log = new TraceQueue(typeof (FileSerializingConfigManager<T>));

        private T _config;

        public event Action<T> ConfigChanged;

        public FileSerializingConfigManager(IFileSerializer fileSerializer, string filename, T defaultConfig)
        {
            _fileSerializer = fileSerializer;
            _filename = filename;
            _defaultConfig = defaultConfig;

            _configLock = new object();
        }

        public T Config
        {
            get
            {
                lock (_configLock)
                {
                    EnsureConfigLoaded();

                    return GetClone(_config);
                }
            }
        }

        public T EditConfig(Func<T, bool> editConfigHere)
        {
            T currentConfig = null;
            bool hasChanged = false;

            lock (_configLock)
            {
                EnsureConfigLoaded();

                // Taken before the callback can mutate _config; restored when the callback returns
                // false or throws.
                T configBeforeEdit = GetClone(_config);

                try
                {
                    // The callback edits the cached instance in place; returning true requests a
                    // save.
                    hasChanged = editConfigHere(_config);

                    if (hasChanged)
                    {
                        Save();
                    }
                    else
                    {
                        _config = configBeforeEdit;
                    }
                }
                catch (Exception ex)
                {
                    // hasChanged is still false when the callback threw, so neither Save nor the
                    // event runs.
                    Log.Warn(ex, "Error in client EditConfig code");

                    _config = configBeforeEdit;
                }

                if (_config != null)
                {
                    currentConfig = GetClone(_config);
                }
            }

            // Runs after the lock is released, so handlers execute without holding _configLock.
            if (hasChanged)
            {
                RaiseConfigChanged(currentConfig);
            }

            return currentConfig;
        }

        /// <summary>
        /// Applied only to a config read from the file, never to the default.
        /// </summary>
        protected virtual T OverrideLoadedValues(T config)
        {
            return config;
        }

        protected void RaiseConfigChanged(T config)
        {
            if (ConfigChanged != null)
            {
                Log.Trace("Raising ConfigChanged");
                ConfigChanged(config);
            }
        }

        private void EnsureConfigLoaded()
        {
            if (_config == null)
            {
                _config = Load();
            }
        }

        /// <summary>
        /// Sets _config on every path as well as returning it.
        /// </summary>
        private T Load()
        {
            if (!_fileSerializer.DoesFileExist(_filename))
            {
                Log.Info("File {0} does not exist. Using default config.", _filename);

                return GetDefaultConfig();
            }

            try
            {
                var loadedConfig = _fileSerializer.Load<T>(_filename);

                _config = OverrideLoadedValues(loadedConfig);

                return _config;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error loading Config file. Using default config.");

                return GetDefaultConfig();
            }
        }

        /// <summary>
        /// Failures are only logged; the edit stays in memory and ConfigChanged still fires.
        /// </summary>
        private void Save()
        {
            try
            {
                Log.Debug("Saving Config to " + _filename);

                _fileSerializer.Save(_filename, _config);
                Log.Trace(_config.ToString());
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error saving Config file to " + _filename);
            }
        }

        private T GetDefaultConfig()
        {
            _config = _defaultConfig;

            return _config;
        }

        /// <summary>
        /// The as cast yields null when Clone returns something other than T.
        /// </summary>
        private static T GetClone(ICloneable item)
        {
            return item.Clone() as T;
        }
    }
}
