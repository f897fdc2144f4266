namespace PribeVo.App.ViewModels;

public sealed record ChoiceOption(string Value, string Label);
