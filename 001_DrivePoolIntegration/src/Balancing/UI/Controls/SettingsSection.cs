/*
 * A WPF content control for labelling a section of balancer settings. Its static constructor
 * registers a localizable Text dependency property, points default styling at this type and makes
 * the control non-focusable.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DrivePool.Integration.Balancing.UI.Controls
{
    [Localizability(LocalizationCategory.Label)]
    public class SettingsSection : ContentControl
    {
        public static readonly DependencyProperty TextProperty;
        [LocalizabilityAttribute(LocalizationCategory.Text)]
        public string Text
        {
            // Convert.ToString turns a null value into an empty string rather than returning null.
            get { return Convert.ToString(GetValue(TextProperty)); }
            set { SetValue(TextProperty, value); }
        }
        static SettingsSection()
        {
            // The default value is the literal "Text". Changes trigger a re-render.
            TextProperty =
                DependencyProperty.Register("Text", typeof(string), typeof(SettingsSection),
                new FrameworkPropertyMetadata("Text", FrameworkPropertyMetadataOptions.AffectsRender));
            // Makes WPF look up a style keyed by SettingsSection instead of inheriting
            // ContentControl's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SettingsSection),
                new FrameworkPropertyMetadata(typeof(SettingsSection)));
            // Keeps keyboard focus from stopping on the section itself, so it passes to its
            // content.
            FocusableProperty.OverrideMetadata(typeof(SettingsSection),
                new FrameworkPropertyMetadata(false));
        }
    }
}
