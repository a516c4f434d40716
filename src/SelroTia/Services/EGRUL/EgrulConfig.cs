/*
 * Settings bag for an EGRUL-related service: organisation and system codes, the responsible
 * person's contact details, the department's name with its INN and OGRN held as numbers, and a
 * test-message flag. The class has no logic, so its consumers decide how each value is used.
 */
namespace SelroTia.Services.EGRUL
{
    public class EgrulConfig
    {
        public string ToOrgCode { get; set; }
        public string FromOrgCode { get; set; }
        public string SystemCode { get; set; }
        public string ServiceTypeCode { get; set; }
        public string ResponsibleLastName { get; set; }
        public string ResponsibleFirstName { get; set; }
        public string ResponsibleMiddleName { get; set; }
        public string ResponsibleJobTitle { get; set; }
        public string ResponsiblePhone { get; set; }
        public string ResponsibleEmail { get; set; }
        public string DepartmentName { get; set; }
        public long DepartmentInn { get; set; }
        public long DepartmentOgrn { get; set; }
        public bool IsTestMessage { get; set; }
    }
}
