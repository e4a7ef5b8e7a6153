/*
 * Describes a choice card's text, emphasized phrases and preview flag.
 */
namespace SolmeDor;

internal interface IChoiceCard
{
    string Description { get; set; }
    List<string> EmphasizedText { get; set; }
    bool HasPreview { get; set; }
}
