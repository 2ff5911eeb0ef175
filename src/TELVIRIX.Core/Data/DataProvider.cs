using TELVIRIX.Core.Common;

namespace TELVIRIX.Core.Data
{ 
    /// <summary>
    /// Class responsible for providing data from API or DB
    /// </summary>
    internal abstract class DataProvider
    {
        internal TelvirixConfiguration TelvirixConfiguration { get; }

        /// <inheritdoc />
        internal DataProvider(TelvirixConfiguration telvirixConfiguration)
        {
            TelvirixConfiguration = telvirixConfiguration;
        }
    }
}
