using System;
using System.Linq;

namespace EmisAdapter
{
  /// <summary>
  /// Texts and lookups that the FHIR conversions of both versions share.
  /// </summary>
  public static class EmisUtils
  {
    public static string CommentList(InvestigationType investigation)
    {
      return JoinComments(investigation.DescriptiveText, investigation.UserComment);
    }

    public static string CommentList(PathologyTestType test)
    {
      return JoinComments(test.UserComment);
    }

    /// <summary>
    /// The user's comment, then each comment the laboratory sent.
    /// </summary>
    public static string CommentList(PathologyInvestigationType investigation)
    {
      var labComments = investigation.LabSpecifiedCommentList?.Select(c => c?.FTX) ?? Enumerable.Empty<string>();
      return JoinComments(new[] { investigation.UserComment }.Concat(labComments).ToArray());
    }

    /// <summary>
    /// The non-empty comments, one a line; null when there are none.
    /// </summary>
    private static string JoinComments(params string[] comments)
    {
      var text = string.Join("\n", comments.Where(c => !string.IsNullOrEmpty(c)));
      return text.Length == 0 ? null : text;
    }

    public static string AllergyTypeAsText(sbyte allergyType)
    {
      return allergyType == 0 ? "Non-drug allergy" : "Drug allergy";
    }

    public static string SignificanceAsText(sbyte significance)
    {
      return significance == 1 ? "Major" : "Minor";
    }

    public static string ProblemStatusAsText(sbyte problemStatus)
    {
      switch (problemStatus)
      {
        case 0:
          return "Past";
        case 1:
          return "Active";
        default:
          return "Unknown";
      }
    }

    /// <summary>
    /// The value of the item's qualifier in that group, e.g. the batch number of an immunisation.
    /// </summary>
    public static string GetQualifier(CodedItemBaseType item, string group)
    {
      return item.QualifierList?.FirstOrDefault(q => q?.Group?.Term == group)?.QualifierItemID?.Term;
    }

    /// <summary>
    /// The scheme of a coding's system, given as a scheme name ("SNOMED") or a url
    /// ("http://snomed.info/sct"); anything but SNOMED is written back as Read 2.
    /// </summary>
    public static StringCodeTypeScheme SchemeOfSystem(string system)
    {
      return system != null && system.IndexOf("snomed", StringComparison.OrdinalIgnoreCase) >= 0
        ? StringCodeTypeScheme.SNOMED
        : StringCodeTypeScheme.READ2;
    }
  }
}
