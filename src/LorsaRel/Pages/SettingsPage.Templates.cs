/*
 * Builds a data template that shows each bound item as a small padded monospace text line, taking
 * its colour from page or application resources.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LorsaRel.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private DataTemplate CreateTextLineTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                // The "." path binds the label's text to the whole item, such as each string in a
                // bound list.
                label.SetBinding(Label.TextProperty, ".");
                label.SetValue(Label.FontSizeProperty, 12d);
                label.SetValue(Label.FontFamilyProperty, "Consolas");
                // This lookup runs each time the template creates a label, so a missing TextGray
                // key throws then.
                label.SetValue(Label.TextColorProperty, FindStaticResource("TextGray"));
                label.SetValue(Label.PaddingProperty, new Thickness(5d));
                return label;
            });
        }

        /// <summary>
        /// Page resources are searched before application resources, so a page key overrides an
        /// application key with the same name.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
