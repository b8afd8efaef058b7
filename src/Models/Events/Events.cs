using IXVEVO.Models.Events.Interfaces;

namespace IXVEVO.Models.Events.Interfaces
{
    /// <summary>
    /// An event that an observable hands to its observers.
    /// </summary>
    public interface IEvent
    {
    }
}

namespace IXVEVO.Models.Events
{
    /// <summary>
    /// Carries a status XML document, such as a pull-print server's answer.
    /// </summary>
    public class XMLStatusEvent : IEvent
    {
        /// <summary>
        /// Initializes a new instance of the XMLStatusEvent class.
        /// </summary>
        public XMLStatusEvent(object source, string statusXml)
        {
            Source = source;
            StatusXml = statusXml;
        }

        /// <summary>
        /// Gets the object that raised the event.
        /// </summary>
        public object Source { get; }

        /// <summary>
        /// Gets the status XML.
        /// </summary>
        public string StatusXml { get; }
    }
}
