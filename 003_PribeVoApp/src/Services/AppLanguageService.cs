using System.ComponentModel;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// Assigned only during construction, so the path never changes afterward.
    /// </summary>
    private readonly string _settingsPath;

    /// <summary>
    /// Empty body; all setup happens in the overload receiving null.
    /// </summary>
    public AppLanguageService() : this(null) { }
}
