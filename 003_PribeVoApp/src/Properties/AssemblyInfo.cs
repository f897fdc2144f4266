using System.Runtime.CompilerServices;
using System.Windows;

// Default styles of CompactField and FormSectionHeader live in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: InternalsVisibleTo("PribeVo.Tests")]
