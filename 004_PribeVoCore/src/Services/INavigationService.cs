/*
 * Navigation between modules identified by string keys; CurrentModuleKey reports the active one.
 */
namespace PribeVo.Core.Services;

public interface INavigationService
{
    string CurrentModuleKey { get; }

    void NavigateTo(string moduleKey);
}
