/*
 * The appointment's attender as the booking service's JSON carries it; each property is optional
 * and is omitted when null.
 */
using System;

namespace IO.Swagger.Model
{
    public class Person
    {
        public string Title { get; set; }
        public string Forename { get; set; }
        public string Surname { get; set; }
        public string Gender { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string NhsNum { get; set; }
        public string Phone { get; set; }
    }
}
