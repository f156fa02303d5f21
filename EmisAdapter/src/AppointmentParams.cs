/*
 * Carries one appointment slot booking's values and also exposes the slot identifier as an
 * integer.
 */
using System;

namespace  EmisAdapter
{
  public class AppointmentParams
  {
    public string SlotId { get; set; }
    public string SlotType { get; set; }
    public string SlotDescription { get; set; }
    public string PatientId { get; set; }
    public bool IsCancelled { get; set; }
    public string AppointmentReason { get; set; }

    public int SlotIdAsInt
    {
      get
      {
        // Null or empty gives 0, while non-numeric text makes Int32.Parse throw.
        if(!String.IsNullOrEmpty(SlotId))
        {
          return Int32.Parse(SlotId);
        }
        return 0;
      }
    }
  }
}
