using Avalonia.Controls.Templates;

namespace ZalraNex;

public partial class App : Avalonia.Application
{
    public void RemoveDataTemplateByKeyFromAppResources(string key)
    {
        // When Current is null the lifted comparison is false, so the loop never runs.
        for (int i = 0; i < Avalonia.Application.Current?.Resources.MergedDictionaries.Count; i++)
        {
            (Avalonia.Application.Current.Resources.MergedDictionaries[i] as Avalonia.Controls.IResourceDictionary)?.Remove(key);
        }
    }
}
