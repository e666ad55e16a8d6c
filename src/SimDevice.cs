#region using

using System;
using System.IO;
using System.ComponentModel;
using NemesisCore;
using ResponseManager;
using ConfigurationManager;

#endregion

namespace Nemesis
{
    /// <summary>
    /// Simulated device
    /// </summary>
    public abstract class SimDevice : INotifyPropertyChanged, IConfiguration
    {
        #region private members

        private PropertyChangedEventHandler propertyChangedEvent;
        private string configFilename;
        private string sortInfo;
        private DeviceConfig deviceConfig;
        private bool isRunning;

        #endregion

        /// <summary>
        /// Returns the <see cref="NemesisCore.ResponseManager"/> instance.
        /// </summary>
        [CLSCompliant(false)]
        public abstract NemesisCore.ResponseManager NemesisCoreResponseManager { get; }

        /// <summary>
        /// Returns the Response manager
        /// </summary>
        public abstract ResponseManager.ResponseManager ResponseManager { get; }

        /// <summary>
        /// Returns the broadcast manger
        /// </summary>
        public abstract BroadcastManager BroadcastManager { get; }

        /// <summary>
        /// Returns the simulation type of the implemeted message channel.
        /// </summary>
        public abstract SimulationTypes SimType { get; }

        #region abstract Methods

        /// <summary>
        /// Saves the simulator config.
        /// The simulation management of the inheriting class has to decide
        /// what data must be saved.
        /// </summary>
        /// <param name="textWriter">The text writer.</param>
        protected abstract void SaveSimulatorConfig(TextWriter textWriter);

        /// <summary>
        /// Loads the simulator config.
        /// The simulation management of the inheriting class has to decide
        /// what data must be loaded.
        /// </summary>
        /// <param name="textReader">The text reader.</param>
        protected abstract void LoadSimulatorConfig(TextReader textReader);

        /// <summary>
        /// Starts the device simulation Management have to build up the
        /// connection to its hardware or simulated hardware alias tcp/ip server.
        /// </summary>
        /// <returns>True if sucecdded.</returns>
        protected abstract bool StartDeviceSimulation();

        /// <summary>
        /// Creates the simulator information. An inheriting simulation
        /// management has to create et all management object they will
        /// need for simulation e.g. Global Management etc.
        /// </summary>
        protected abstract void CreateSimulatorInfo();

        /// <summary>
        /// Deletes the simulator information.
        /// An inheriting simulation management has to delete all
        /// management data as well as management objects.
        /// </summary>
        protected abstract void DeleteSimulatorInfo();

        /// <summary>
        /// Stops the device simulation.
        /// </summary>
        protected abstract void StopDeviceSimulation();
        #endregion

        #region Events

        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler expected;
                // Lock-free subscribe: the handler list is rebuilt and swapped in only if no other
                // thread changed it meanwhile, so concurrent adds are never lost.
                PropertyChangedEventHandler current = this.propertyChangedEvent;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedEvent, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = this.propertyChangedEvent;
                do
                {
                    expected = current;
                    // Delegate.Remove on a handler that was never added leaves the list unchanged,
                    // so the loop still ends after one pass.
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedEvent, updated, expected);
                }
                while (current != expected);
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        /// <param name="streamWriter">The writer.</param>
        public void SaveConfiguration(TextWriter streamWriter)
        {
            // The device settings are written before the simulator-specific data;
            // LoadConfiguration must read the same stream back in matching order.
            DeviceConfig.SaveConfiguration(streamWriter);
            SaveSimulatorConfig(streamWriter);
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        /// <param name="streamReader">The reader.</param>
        public void LoadConfiguration(TextReader streamReader)
        {
            // The device settings are read first, in the write order of SaveConfiguration, so the
            // simulator data can use them (e.g. the device type).
            DeviceConfig.LoadConfiguration(streamReader);
            LoadSimulatorConfig(streamReader);
        }

        #endregion

        #region public  properties

        /// <summary>
        /// Gets the device configuration.
        /// </summary>
        /// <value>The device configuration.</value>
        public DeviceConfig DeviceConfig
        {
            get
            {
                // Created on first access, so DeviceConfig never returns null; this lazy path has
                // no locking for concurrent first use.
                return deviceConfig ?? (deviceConfig = new DeviceConfig());
            }

        }

        /// <summary>
        /// Starts the simulation.
        /// </summary>
        public void StartSimulation()
        {
            // IsRunning mirrors the derived class's start result, so a failed start leaves it
            // false and raises no change event if it was already false.
            IsRunning = StartDeviceSimulation();
        }

        /// <summary>
        /// Creates the simulation information.
        /// </summary>
        public void CreateSimInfo()
        {
            CreateSimulatorInfo();
        }

        /// <summary>
        /// Deletes the simulation information.
        /// </summary>
        public void DeleteSimInfo()
        {
            DeleteSimulatorInfo();
        }

        /// <summary>
        /// Stops the simulation.
        /// </summary>
        public void StopSimulation()
        {
            // The flag is cleared and the change raised before the derived class stops, so
            // listeners see "not running" even if the stop then throws.
            IsRunning = false;
            StopDeviceSimulation();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is simulation running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is simulation running; otherwise, <c>false</c>.
        /// </value>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                // Assigning the current value is a no-op, so repeated starts or stops raise no
                // duplicate notifications.
                if (isRunning == value) return;
                isRunning = value;
                // The property name comes from the private enum so it matches the member name
                // IsRunning that bound listeners expect.
                NotifyPropertyChanged(Properties.IsRunning.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the config filename.
        /// </summary>
        /// <value>The config filename.</value>
        public string ConfigFileName
        {
            get { return configFilename; }
            set { configFilename = value; }
        }

        /// <summary>
        /// Gets or sets the sort info.
        /// </summary>
        /// <value>The sort info.</value>
        public string SortInfo
        {
            get { return sortInfo; }
            set { sortInfo = value; }
        }

        #endregion

        #region Private - Protected Methods

        /// <summary>
        /// Notifies the property changed.
        /// </summary>
        /// <param name="prop">The prop.</param>
        protected void NotifyPropertyChanged(string prop)
        {
            // The field is read once into a local, so a handler removed on another thread between
            // the check and the call cannot leave it null at the call.
            PropertyChangedEventHandler handler = propertyChangedEvent;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(prop));
            }
        }

        #endregion

        #region Internal Enum

        /// <summary>
        /// Exists only to supply property names for change notifications.
        /// </summary>
        private enum Properties
        {
            IsRunning
        }
        #endregion
    }
}
