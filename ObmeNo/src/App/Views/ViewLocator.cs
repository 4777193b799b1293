/*
 * Resolves a view for each view model by naming convention, creating the matching view type. Any
 * miss is logged and shown as a text placeholder instead.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System;
using ObmeNo.AppInfo;
using ObmeNo.Log;
using ObmeNo.Views;
using ObmeNo.ViewModels;

namespace ObmeNo
{
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object data)
        {
            if (data is null)
            {
                HelpReport.LogInfo("Data was null");
                return new TextBlock
                {
                    Text = "Data was null"
                };
            }
            // Every occurrence is replaced, including in the namespace. For example,
            // ObmeNo.ViewModels.MainViewModel becomes ObmeNo.Views.MainView.
            string name = data.GetType().FullName.Replace("ViewModel", "View");
            // An unqualified name is looked up only in the calling assembly and the core library.
            Type type = Type.GetType(name);
            
            if (type != null)
                return (Control)Activator.CreateInstance(type);

            HelpReport.LogInfo("Not found: [" + name + "]");
            
            return new TextBlock
            {
                Text = "Not Found: " + name
            };
        }
        
        public bool Match(object data)
        {
            return data is ViewModelBase;
        }
    }
}
