using System;
using System.Runtime.Serialization;

namespace WindowCapture.Models
{
    /// <summary>
    /// Статус модели. LastError содержит описание ошибки.
    /// </summary>
    [DataContract]
    public class ModelStatus
    {
        private ModelStatusType _status;
        private string          _lastError;
        private DateTime        _lastUpdated;

        [DataMember]
        public ModelStatusType Status
        {
            get => _status;
            set => _status = value;
        }

        /// <summary>
        /// Description of the last error.
        /// </summary>
        [DataMember]
        public string LastError
        {
            get => _lastError;
            set => _lastError = value;
        }

        // Local time of the last update.
        [DataMember]
        public DateTime LastUpdated
        {
            get => _lastUpdated;
            set => _lastUpdated = value;
        }

        /// <summary>
        /// Defaults: unknown status, no error, and the current local time.
        /// </summary>
        public ModelStatus()
        {
            Status      = ModelStatusType.Unknown;
            LastError   = null;
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Deserialization, if the deserializer does not use the constructor.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // DataContractSerializer does not run the constructor, so the defaults are set here.
            // Members missing from the stored data keep these values.
            Status      = ModelStatusType.Unknown;
            LastError   = null;
            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// An unset LastUpdated after deserialization is replaced with the current time.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Only an explicitly stored DateTime.MinValue gets here, because OnDeserializing
            // already set the current time. It is treated as unset so readers never see it.
            if (LastUpdated == DateTime.MinValue)
                LastUpdated = DateTime.Now;
        }
    }
}
