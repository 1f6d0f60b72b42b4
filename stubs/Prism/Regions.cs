// Stand-in for Prism.Regions (Prism.Wpf), which NuGet does not serve here.
// Only what the project calls: the RegionName / RegionManager attached properties and
// AddToRegion, which puts a view into the shell element that carries the region name.
// No navigation. The other classes only exist for App's MEF conventions.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionManager AddToRegion(string regionName, object view);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager));

        public static readonly DependencyProperty RegionManagerProperty =
            DependencyProperty.RegisterAttached("RegionManager", typeof(IRegionManager), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionManagerChanged));

        private readonly List<KeyValuePair<string, object>> pending = new List<KeyValuePair<string, object>>();
        private DependencyObject shell;

        public static void SetRegionName(DependencyObject element, string value)
        {
            element.SetValue(RegionNameProperty, value);
        }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        public static void SetRegionManager(DependencyObject element, IRegionManager value)
        {
            element.SetValue(RegionManagerProperty, value);
        }

        public static IRegionManager GetRegionManager(DependencyObject element)
        {
            return (IRegionManager)element.GetValue(RegionManagerProperty);
        }

        private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is RegionManager manager)
            {
                manager.shell = d;
                manager.PlacePending();
            }
        }

        /// <summary>
        /// Places the view now if the shell has an element with that region name; otherwise keeps it
        /// until a shell with such an element is set.
        /// </summary>
        public IRegionManager AddToRegion(string regionName, object view)
        {
            pending.Add(new KeyValuePair<string, object>(regionName, view));
            PlacePending();
            return this;
        }

        private void PlacePending()
        {
            if (shell == null)
            {
                return;
            }

            // A placed view may itself carry a region, so go round again after every placement.
            bool placed = true;
            while (placed)
            {
                placed = false;
                foreach (KeyValuePair<string, object> item in pending)
                {
                    DependencyObject region = FindRegion(shell, item.Key);
                    if (region != null)
                    {
                        pending.Remove(item);
                        Place(region, item.Value);
                        placed = true;
                        break;
                    }
                }
            }
        }

        private static DependencyObject FindRegion(DependencyObject element, string regionName)
        {
            if (GetRegionName(element) == regionName)
            {
                return element;
            }

            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject d)
                {
                    DependencyObject found = FindRegion(d, regionName);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private static void Place(DependencyObject region, object view)
        {
            switch (region)
            {
                case ContentControl contentControl:
                    contentControl.Content = view;
                    break;
                case Panel panel:
                    panel.Children.Add((UIElement)view);
                    break;
                case ItemsControl itemsControl:
                    itemsControl.Items.Add(view);
                    break;
            }
        }
    }

    public class RegionNavigationJournalEntry
    {
    }

    public class RegionViewRegistry
    {
    }

    public class RegionNavigationJournal
    {
    }

    public class RegionNavigationContentLoader
    {
    }

    public class RegionBehaviorFactory
    {
    }
}
