// The XAML namespaces the converters, dialogs and dialog services use without declaring them.
global using Microsoft.UI.Xaml;
global using Microsoft.UI.Xaml.Controls;
global using Microsoft.UI.Xaml.Data;
