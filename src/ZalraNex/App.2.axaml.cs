using Avalonia.Controls.Templates;

namespace ZalraNex;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
    public override void OnFrameworkInitializationCompleted()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    public void RemoveDataTemplateByKeyFromAppResources(string key)
    {
        for (int i = 0; i < Avalonia.Application.Current?.Resources.MergedDictionaries.Count; i++)
        {
            Avalonia.Application.Current.Resources.MergedDictionaries[i].Remove(key);
        }
    }
}
