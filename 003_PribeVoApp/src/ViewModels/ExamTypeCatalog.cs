/*
 * Maps exam-type codes to localized ChoiceOption entries and back. ForStudentCategory offers
 * "Code" plus either the two motorcycle exams, for categories A and A1, or the two car exams
 * otherwise. AllFilterOptions lists every one of those codes after an "__all" entry. Label turns a
 * stored code into its localized text.
 */
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public static class ExamTypeCatalog
{
    /// <summary>
    /// Comparison ignores case, so "a1" matches; null or any other value returns false.
    /// </summary>
    public static bool IsMotorcycleCategory(string? category)
        => string.Equals(category, "A", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "A1", StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<ChoiceOption> ForStudentCategory(PribeVo.Core.Services.ILanguageService language, string? category)
    {
        yield return new ChoiceOption("Code", language["Code"]);
        if (IsMotorcycleCategory(category))
        {
            yield return new ChoiceOption("MotoVirage", language["MotorcycleTurnExam"]);
            yield return new ChoiceOption("MotoCircuit8", language["MotorcycleCircuit8Exam"]);
            // Stops here so motorcycle students never get the Creneau and Circulation entries.
            yield break;
        }

        yield return new ChoiceOption("Creneau", language["CreneauExam"]);
        yield return new ChoiceOption("Circulation", language["CirculationExam"]);
    }

    public static IEnumerable<ChoiceOption> AllFilterOptions(PribeVo.Core.Services.ILanguageService language)
    {
        yield return new ChoiceOption("__all", language["AllTypes"]);
        yield return new ChoiceOption("Code", language["Code"]);
        yield return new ChoiceOption("Creneau", language["CreneauExam"]);
        yield return new ChoiceOption("Circulation", language["CirculationExam"]);
        yield return new ChoiceOption("MotoVirage", language["MotorcycleTurnExam"]);
        yield return new ChoiceOption("MotoCircuit8", language["MotorcycleCircuit8Exam"]);
    }

    public static string Label(PribeVo.Core.Services.ILanguageService language, string? value)
    {
        // "Conduite" is handled only here and appears in no option list. Any other code is
        // returned unchanged, and a null value comes back as null.
        return value switch
        {
            "Code" => language["Code"],
            "Creneau" => language["CreneauExam"],
            "Circulation" => language["CirculationExam"],
            "MotoVirage" => language["MotorcycleTurnExam"],
            "MotoCircuit8" => language["MotorcycleCircuit8Exam"],
            "Conduite" => language["Driving"],
            _ => value!
        };
    }
}
