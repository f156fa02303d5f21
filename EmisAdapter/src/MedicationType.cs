/*
 * Builds an EMIS MedicationType from a Fhir1 MedicationPrescription and Medication, and turns a
 * MedicationType into Fhir1 resource entries. Create takes its date from the prescription's
 * written date or the encounter date, codes the drug from SNOMED or READ2, and marks the record as
 * a completed acute prescription with one issue. It then copies the dispensed quantity onto the
 * new object.
 */
namespace EmisAdapter
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;
	using Newtonsoft.Json;
	using Hl7.Fhir.Serialization;
	using Common;
	using Fhir1;
	using Hl7.Fhir.Model;

	public partial class MedicationType
	{
		public override IEnumerable<ResourceEntry> ToFhirResourceEntries(string patientId, string consultationId)
		{
			// Wraps each resource that the JSON transform builds as a ResourceEntry; Select is
			// lazy, so the entries are made only as the caller enumerates them.
			return EmisFhir1.JsonTransform.CreateResource(this, patientId, consultationId)
				.Select(r => r.CreateResourceEntry());
		}

		/// <summary>
		/// Use the parameters in a supplied ConsultationOptions object to build a MedicationType object
		/// </summary>
		public static MedicationType Create(MedicationPrescription prescription, Hl7.Fhir.Model.Medication medication, ConsultationOptions options)
		{
			string medicationEventDate = options.FhirToEventDateOrEncounterDate(prescription.DateWritten);

			// Both author fields are filled from the same user's Id and Guid, and the same date
			// goes into the assigned and last-issue fields.
			var med = new MedicationType()
			{
				RefID = options.RefId,
				GUID = Utils.CreateGuid(),
				AssignedDate = medicationEventDate,
				DateLastIssue = medicationEventDate,
				AuthorisedUserID = new IdentType { RefID = options.User.Id, GUID = options.User.Guid },
				OriginalAuthor = new AuthorType { User = new IdentType { RefID = options.User.Id, GUID = options.User.Guid } },
				Drug = new MedicationTypeDrug { Item = CreateIntegerCodeTypeFhir1(medication.Code) },
				Dosage = ToDosageText(prescription.DosageInstruction),
				PrescriptionType = MedicationTypePrescriptionType.ACUTE,
				PrescriptionTypeSpecified = true,
				IssueCount = "1",
				Status = MedicationTypeStatus.C,
				StatusSpecified = true
			};

			// Runs after construction because it sets four quantity fields together; with no
			// quantity they keep their defaults and QuantitySpecified stays false.
			med.PopulateDispensedQuantity(prescription.Dispense);

			return med;
		}

		private static string ToDosageText(List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> doseList)
		{
			// Text is copied only when there is exactly one instruction; an empty list or several
			// instructions give null.
			if (doseList == null || doseList.Count() != 1)
			{
				return null;
			}

			return doseList[0].Text;
		}
	}

	public partial class MedicationType
	{
		private static IntegerCodeType CreateIntegerCodeTypeFhir1(CodeableConcept codeableConcept)
		{
			Fhir1.FhirUtils.CheckIsCoded(codeableConcept);

			string scheme = "SNOMED";
			Coding coding = Fhir1.FhirUtils.FindPreferredScheme(codeableConcept, scheme);
			// SNOMED is preferred and READ2 is the fallback; a drug coded in neither is refused.
			if (coding == null)
			{
				scheme = "READ2";
				coding = Fhir1.FhirUtils.FindPreferredScheme(codeableConcept, scheme);
			}
			if (coding == null) throw new ArgumentException("The medication is coded in neither SNOMED nor READ2");

			return new IntegerCodeType()
			{
				Value = Common.CodeScheme.ReadCodeToEmisCode(coding.Code),
				Scheme = Common.CodeScheme.WriteBackScheme(scheme),
				Term = coding.Display
			};
		}

		private void PopulateDispensedQuantity(MedicationPrescription.MedicationPrescriptionDispenseComponent dispense)
		{
			if (dispense?.Quantity == null)
			{
				return;
			}

			Quantity = Convert.ToSingle(dispense.Quantity.Value);
			QuantitySpecified = true;

			QuantityUnits = dispense.Quantity.Units;
			// Quantity 28 with units "tablet" gives "28 tablet"; the float is formatted with the
			// current culture.
			QuantityRepresentation = String.Join(" ", Quantity, QuantityUnits);
		}

		private static void CheckIsCodeableConcept(CodeableConcept code)
		{
			if (code?.Coding == null || code.Coding.Count == 0)
			{
				throw new ArgumentException("Condition is not coded");
			}
		}
	}
}
