/*
 * Holds the one setting each outbound service reads: the documentType value it accepts.
 */
using System.Xml.Serialization;

namespace SelroTia.Services.U_007_283_300
{
    public class U_007_283_300_OutConfig
    {
        public string DocumentType { get; set; }
    }
}
