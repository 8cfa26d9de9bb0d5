// Stand-in for the Windows Server Essentials Dashboard SDK, which no registry serves and whose host,
// the Dashboard, is not to be had. It holds only what the DrivePoolWss62 add-in calls or overrides,
// and the few public members through which the Dashboard reaches it: a tab's image and pages, a
// page's content, an adorner's tasks, and running a task.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows;

namespace Microsoft.WindowsServerSolutions.Administration.ObjectModel
{
    /// <summary>
    /// What a tab, a page and an adorner share: the id, title and description the Dashboard shows.
    /// </summary>
    public abstract class DashboardItem
    {
        protected DashboardItem(Guid id, string title, string description)
        {
            Id = id;
            Title = title;
            Description = description;
        }

        public Guid Id { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>
    /// A top-level tab of the Dashboard.
    /// </summary>
    public abstract class PageProvider : DashboardItem
    {
        protected PageProvider(Guid id, string title, string description) : base(id, title, description) { }

        public Icon Image { get { return CreateImage(); } }
        public object Pages { get { return CreatePages(); } }

        protected abstract Icon CreateImage();
        protected abstract object CreatePages();
    }

    /// <summary>
    /// A page of a tab whose content is a WPF control.
    /// </summary>
    public abstract class ControlRendererPage : DashboardItem
    {
        protected ControlRendererPage(Guid id, string title, string description) : base(id, title, description) { }

        public ControlRendererPageContent Content { get { return CreateContent(); } }

        protected abstract ControlRendererPageContent CreateContent();
    }

    public class ControlRendererPageContent
    {
        private ControlRendererPageContent(FrameworkElement control)
        {
            Control = control;
        }

        public FrameworkElement Control { get; private set; }

        public static ControlRendererPageContent Create(FrameworkElement control)
        {
            return new ControlRendererPageContent(control);
        }
    }

    public class ListObject
    {
    }

    public class ListColumnCollection<T>
    {
    }

    public class DetailGroup
    {
    }

    public class TaskCollection : Collection<AsyncUiTask>
    {
    }

    /// <summary>
    /// A task the Dashboard shows beside a page. The Dashboard runs it off its UI thread; this
    /// stand-in runs it where Run is called.
    /// </summary>
    public class AsyncUiTask
    {
        private readonly Func<object, object> _execute;

        public AsyncUiTask(Guid id, string displayName, Func<object, object> execute)
        {
            Id = id;
            DisplayName = displayName;
            _execute = execute;
        }

        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }

        public object Run(object argument)
        {
            return _execute(argument);
        }
    }
}

namespace Microsoft.WindowsServerSolutions.Administration.ObjectModel.Adorners
{
    /// <summary>
    /// Adds columns, details and tasks to an existing Dashboard page, named by its page id.
    /// </summary>
    public abstract class PageContentAdorner : DashboardItem
    {
        protected PageContentAdorner(Guid pageId, string title, string description) : base(pageId, title, description) { }

        public abstract ListColumnCollection<ListObject> CreateColumns();
        public abstract ListProviderAdorner CreateRefreshContext();
        public abstract TaskCollection CreateTasks();
        public abstract DetailGroup GetDetails(ListObject listObject);
    }

    public abstract class ListProviderAdorner
    {
        public abstract void RefreshAndListenForUpdates(IList<ListObject> list);
        public abstract void StopListeningForUpdates();
    }
}
