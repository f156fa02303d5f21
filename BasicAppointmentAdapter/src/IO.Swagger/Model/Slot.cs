/*
 * One slot from the slot query; each property is a reference or nullable, so fields missing from
 * the JSON stay null.
 */
using System;
using System.Collections.Generic;

namespace IO.Swagger.Model
{
    public class Slot
    {
        public string Id { get; set; }
        public string SlotType { get; set; }
        public string Description { get; set; }
        public DateTime? Start { get; set; }
        /// <summary>Length in minutes.</summary>
        public int? SlotLength { get; set; }
        public List<string> AvailabilityId { get; set; }
    }
}
