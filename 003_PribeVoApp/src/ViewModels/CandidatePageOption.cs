/*
 * Record pairing a page number with whether it is the current page.
 */
namespace PribeVo.App.ViewModels;

public sealed record CandidatePageOption(int PageNumber, bool IsCurrent);
