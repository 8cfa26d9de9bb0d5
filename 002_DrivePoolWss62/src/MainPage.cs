/*
 * Wraps caller-supplied content in a dashboard page with a fixed identifier and title, and hands
 * that same content back whenever the base class asks for it.
 */
using System;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel;

namespace DrivePoolWss62
{
    public class MainPage : ControlRendererPage
    {
        private readonly ControlRendererPageContent _pageContent;

        public MainPage(ControlRendererPageContent pageContent) : base(new Guid("{74F41F01-4303-433E-92A9-4E92C61DCC93}"), "DRIVEPOOL", ResourceUI.Description)
        {
            _pageContent = pageContent;
        }

        protected override ControlRendererPageContent CreateContent()
        {
            return _pageContent;
        }
    }
}
