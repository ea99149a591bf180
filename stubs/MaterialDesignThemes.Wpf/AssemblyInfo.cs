// Stand-in for MaterialDesignThemes.Wpf: maps the library's XAML namespace onto this assembly,
// replacing the XmlnsDefinition of the real package.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
