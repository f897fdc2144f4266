/*
 * Extends INotifyPropertyChanged so listeners can observe its properties; the indexer returns a
 * string for each key.
 */
using System.ComponentModel;

namespace PribeVo.Core.Services;

public interface ILanguageService : INotifyPropertyChanged
{
    string CurrentCulture { get; }

    bool IsRightToLeft { get; }

    string this[string key] { get; }

    void SwitchTo(string culture);
}
