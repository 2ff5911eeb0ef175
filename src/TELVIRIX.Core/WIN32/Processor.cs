namespace TELVIRIX.Core.WIN32
{
    internal class Processor
    {
        /// <summary>
        /// Processor identifier (WMI ProcessorId) under which the API serves the platform's profiles
        /// </summary>
        public string ApiPlatformId { get; set; }
    }
}
