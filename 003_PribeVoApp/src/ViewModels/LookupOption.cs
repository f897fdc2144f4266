/*
 * A record pairing a numeric Id with its display Label.
 */
namespace PribeVo.App.ViewModels;

public sealed record LookupOption(int Id, string Label);
