/*
 * Holds protected code strings and code lists that derived classes use to recognise a reading and
 * its two component values under several coding schemes; it has no behaviour.
 */
namespace Common
{
    using System.Collections.Generic;

    public abstract class BloodPressureBase
    {
        protected const string ReadCodeBpReading = "246";
        protected const string Ctv3CodeBpReading = "246";
        protected const string SnomedCodeBpReading = "163020007";

        protected const string ReadCodeSystolic = "2469.";
        /// <summary>
        /// Aliasing the Read value keeps the two codes from drifting apart.
        /// </summary>
        protected const string Ctv3CodeSystolic = ReadCodeSystolic;

        protected const string ReadCodeDiastolic = "246A.";
        protected const string Ctv3CodeDiastolic = ReadCodeDiastolic;

        /// <summary>
        /// Several codes per value, so a match means membership in this list; readonly fixes the
        /// reference, not the contents.
        /// </summary>
        protected static readonly List<string> SnomedSystolicCodes = new List<string>
        {
            "72313002",
            "163030003",
            "271649006",
            "716579001",
            "407554009"
        };

        protected static readonly List<string> SnomedDiastolicCodes = new List<string>
        {
            "1091811000000102",
            "163031004",
            "271650006",
            "716632005",
            "407555005"
        };
    }
}
