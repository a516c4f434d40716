/*
 * Extends U_MKA_Config with a SystemIDs table, read from repeated SystemId elements, each mapping
 * a From attribute to a To identifier.
 */
using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace SelroTia.Services.U_ISOGD
{
    public class U_ISOGD_Config : U_MKA.U_MKA_Config
    {
        [XmlElement("SystemId")]
        public U_ISOGD_SystemId[] SystemIDs { get; set; }
    }

    public class U_ISOGD_SystemId
    {
        [XmlAttribute("From")]
        public string From { get; set; }

        [XmlAttribute("To")]
        public string To { get; set; }
    }
}
