namespace Hl7.Fhir.Model { }
