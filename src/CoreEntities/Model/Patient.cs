/*
 * A patient's code, NIK, employee id, first name, cell phone and optional birth date.
 */
namespace CoreEntities.Model
{
    public class Patient
    {
        public string PatientCode { get; set; }
        public string NIK { get; set; }
        public string EmployeeID { get; set; }
        public string FirstName { get; set; }
        public string CellPhone { get; set; }
        public DateTime? BirthDate { get; set; }
    }
}
