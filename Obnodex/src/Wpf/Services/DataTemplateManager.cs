using System;
using System.Windows;

namespace Obnodex.Wpf.Services
{
    /// <summary>
    /// Pairs a view model type with its view: an implicit DataTemplate in the application's
    /// resources, so a view model placed in a ContentPresenter shows its view.
    /// </summary>
    public class DataTemplateManager
    {
        public static DataTemplateManager Instance { get; } = new DataTemplateManager();

        private DataTemplateManager()
        {
        }

        public void RegisterDataTemplate(Type viewModelType, Type viewType)
        {
            var template = new DataTemplate(viewModelType)
            {
                VisualTree = new FrameworkElementFactory(viewType)
            };
            Application.Current.Resources[template.DataTemplateKey] = template;
        }
    }
}
