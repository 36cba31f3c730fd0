using System.Collections.ObjectModel;
using System.Linq;

namespace SolbeLor.BaseCommon
{
    /// <summary>
    /// Contains various methods to check a flash file/ set of flash values.
    /// </summary>
    internal class FlashDataCheck : FlashDataCheckBase
    {
        /// <summary>
        /// Inserts the last two bytes of checksum at the last 2 positions
        /// of flash array.
        /// </summary>
        /// <param name="flash">Flash to perform operation on.</param>
        public new void
            ApplyCheckSum( byte[] flash )
        {
            var checksum =
                CalculateControlValue( flash,
                                       flash.Length - 3 );

            // Bits 8 to 15 of the checksum go to the last position and the low 8 bits to the one
            // before it. For example, 0x1234 stores 0x12 last and 0x34 second to last.
            var lowerChk = ( byte )( checksum >> 8 );

            var highChk = ( byte )checksum;

            // The image needs at least two bytes, or these indexes fall outside the array.
            flash[ flash.Length - 1 ] = lowerChk;

            flash[ flash.Length - 2 ] = highChk;
        }

        /// <summary>
        /// Inserts the checksum at the last 2 positions of the flash collection.
        /// </summary>
        public new int
            ApplyCheckSum( ObservableCollection<MemoryValue> flash )
        {
            // The checksum is computed over a copy sorted by Address, and the two writes below
            // go to its last two entries, the two highest addresses.
            var ordered = flash.OrderBy( o => o.Address ).ToList();

            var values =
                ordered.Select( s => s.Content ).ToArray();

            var checksum =
                CalculateControlValue( values, values.Length - 3 );

            var lowerChk = ( byte )( checksum >> 8 );

            var highChk = ( byte )checksum;

            ordered[ ordered.Count - 1 ].Content = lowerChk;

            ordered[ ordered.Count - 2 ].Content = highChk;

            return checksum;
        }
    }
}
