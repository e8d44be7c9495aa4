/*
 * Lays out the main window's pages to fit the current width. Each Apply*ResponsiveLayout method
 * reads MainContentWidth and compares it with fixed pixel thresholds. It then sets column counts,
 * grid placements, margins, widths and visibility for the named elements of one page. Each method
 * returns early while its guard element is still null. The Drivers and Components pages also pick
 * a scale from GetAdaptivePageScale, lay their root grid out at a clamped design width and enlarge
 * it with a ScaleTransform. The Health page writes its computed card widths and column counts into
 * Tag properties instead of applying them directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PostFor;

public partial class MainWindow
{
    private void ApplyUtilityResponsiveLayout()
    {
        // This uses the width left for page content, not the raw window width, so every threshold
        // below is measured against that.
        var pageWidth = MainContentWidth;
        // Only ToolsSafeGrid is checked; ToolsAdvancedGrid is set in the same block.
        if (ToolsSafeGrid is not null)
        {
            ToolsSafeGrid.Columns = pageWidth < 620 ? 1 : 2;
            // The advanced grid copies the safe grid's column count, so both lists switch between
            // one and two columns at the same 620 threshold.
            ToolsAdvancedGrid.Columns = ToolsSafeGrid.Columns;
        }

        // Everything after this point belongs to the control page and depends on
        // ControlActionsGrid being present, including the startup guide.
        if (ControlActionsGrid is null)
        {
            return;
        }

        ControlActionsGrid.Columns = pageWidth < 720 ? 1 : 3;
        // The summary cards are rebuilt against the same page width used for the action grid.
        ArrangeControlSummaryCards(pageWidth);

        // The guide needs 310 pixels of its own, so it only appears at 1180 or more. Below that,
        // its column is set to zero width and the panel is collapsed, so it takes no space at all.
        var showStartupGuide = pageWidth >= 1180;
        StartupGuideColumn.Width = showStartupGuide ? new GridLength(310) : new GridLength(0);
        StartupGuidePanel.Visibility = showStartupGuide ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the summary grid's row and column definitions on every call. Placements come from a
    /// table chosen by width and are applied to children in the order they were added.
    /// </summary>
    private void ArrangeControlSummaryCards(double width)
    {
        // An empty grid is left untouched, so its definitions are not cleared for nothing.
        if (ControlSummaryGrid is null || ControlSummaryGrid.Children.Count == 0)
        {
            return;
        }

        // Clearing first keeps repeated resize calls from piling up definitions.
        ControlSummaryGrid.ColumnDefinitions.Clear();
        ControlSummaryGrid.RowDefinitions.Clear();

        (int Row, int Column, int Span)[] placements;
        // Each table holds five entries, one per card. At 1320 or more, all five sit in a single
        // row of equal columns.
        if (width >= 1320)
        {
            placements =
            [
                (0, 0, 1), (0, 1, 1), (0, 2, 1), (0, 3, 1), (0, 4, 1)
            ];
        }
        else if (width >= 900)
        {
            // From 900 to 1319 the grid has six columns. The first row has three cards spanning
            // two columns each, and the second row has two cards spanning three each, so both rows
            // fill the width.
            placements =
            [
                (0, 0, 2), (0, 2, 2), (0, 4, 2),
                (1, 0, 3), (1, 3, 3)
            ];
        }
        else if (width >= 620)
        {
            // From 620 to 899 the first four cards form a two-by-two block, and the fifth spans
            // both columns in a third row.
            placements =
            [
                (0, 0, 1), (0, 1, 1),
                (1, 0, 1), (1, 1, 1),
                (2, 0, 2)
            ];
        }
        else
        {
            // Below 620 the cards stack in a single column, one per row.
            placements =
            [
                (0, 0, 1), (1, 0, 1), (2, 0, 1), (3, 0, 1), (4, 0, 1)
            ];
        }

        // The column count is the largest Column+Span. In the six-column table, (4,2) and (3,3)
        // both give 6. The row count there is the largest row (1) plus one, which is 2.
        var columnCount = placements.Max(item => item.Column + item.Span);
        var rowCount = placements.Max(item => item.Row) + 1;
        for (var index = 0; index < columnCount; index++)
        {
            // Star widths split the width evenly, so each span covers an equal share.
            ControlSummaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var index = 0; index < rowCount; index++)
        {
            // Auto rows size to the tallest card in each row.
            ControlSummaryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // The loop stops at whichever runs out first, children or placements. A child beyond the
        // table keeps whatever row and column it already had.
        for (var index = 0; index < ControlSummaryGrid.Children.Count && index < placements.Length; index++)
        {
            var child = ControlSummaryGrid.Children[index];
            var placement = placements[index];
            Grid.SetRow(child, placement.Row);
            Grid.SetColumn(child, placement.Column);
            Grid.SetColumnSpan(child, placement.Span);
            if (child is FrameworkElement frameworkElement)
            {
                // Every card gets the same 5-pixel margin, so neighbours sit 10 pixels apart.
                frameworkElement.Margin = new Thickness(5);
            }
        }
    }

    /// <summary>
    /// The sidebar is fixed at 252 pixels at every window width.
    /// </summary>
    private void ApplyShellResponsiveLayout()
    {
        if (SidebarColumn is null)
        {
            return;
        }

        SidebarColumn.Width = new GridLength(252);
    }

    /// <summary>
    /// Subtracts the sidebar's actual width (230 if the sidebar column is null) and a 44-pixel
    /// gutter, floored at zero. For example, a 1400 window with a 252 sidebar gives 1104.
    /// </summary>
    private double MainContentWidth => Math.Max(0, ActualWidth - (SidebarColumn?.ActualWidth ?? 230) - 44);

    private void ApplySummaryResponsiveLayout()
    {
        if (SummaryTopGrid is null)
        {
            return;
        }

        var pageWidth = MainContentWidth;
        // The actions card only gets its own column from 1120 upward.
        var stackedActions = pageWidth < 1120;
        // Below 850 the status, hardware and actions cards stack in rows 0 to 2, each spanning
        // three columns. The hero column takes all the width and the actions column collapses to
        // zero.
        if (pageWidth < 850)
        {
            SummaryHeroColumn.Width = new GridLength(1, GridUnitType.Star);
            SummaryActionsColumn.Width = new GridLength(0);
            Grid.SetRow(SummaryStatusCard, 0);
            Grid.SetColumn(SummaryStatusCard, 0);
            Grid.SetColumnSpan(SummaryStatusCard, 3);
            SummaryStatusCard.Margin = new Thickness(0, 0, 0, 12);

            Grid.SetRow(SummaryHardwareCard, 1);
            Grid.SetColumn(SummaryHardwareCard, 0);
            Grid.SetColumnSpan(SummaryHardwareCard, 3);
            SummaryHardwareCard.Margin = new Thickness(0, 0, 0, 12);

            Grid.SetRow(SummaryActionsCard, 2);
            Grid.SetColumn(SummaryActionsCard, 0);
            Grid.SetColumnSpan(SummaryActionsCard, 3);
            SummaryActionsCard.Margin = new Thickness(0);
        }
        else
        {
            // From 850 upward, status and hardware sit side by side in columns 0 and 1. Actions
            // takes a 300-pixel third column from 1120; between 850 and 1119 it drops to row 1,
            // spans all columns and gets a 12-pixel top gap.
            SummaryHeroColumn.Width = new GridLength(290);
            SummaryActionsColumn.Width = stackedActions ? new GridLength(0) : new GridLength(300);

            Grid.SetRow(SummaryStatusCard, 0);
            Grid.SetColumn(SummaryStatusCard, 0);
            Grid.SetColumnSpan(SummaryStatusCard, 1);
            SummaryStatusCard.Margin = new Thickness(0, 0, 14, 0);

            Grid.SetRow(SummaryHardwareCard, 0);
            Grid.SetColumn(SummaryHardwareCard, 1);
            Grid.SetColumnSpan(SummaryHardwareCard, 1);
            SummaryHardwareCard.Margin = new Thickness(0, 0, 14, 0);

            Grid.SetRow(SummaryActionsCard, stackedActions ? 1 : 0);
            Grid.SetColumn(SummaryActionsCard, stackedActions ? 0 : 2);
            Grid.SetColumnSpan(SummaryActionsCard, stackedActions ? 3 : 1);
            SummaryActionsCard.Margin = stackedActions ? new Thickness(0, 12, 0, 0) : new Thickness(0);
        }

        SummaryHardwareOverviewGrid.Columns = pageWidth < 680 ? 1 : 2;
        // The restore column and card are hidden at every width.
        SummaryRestoreColumn.Width = new GridLength(0);
        SummaryRestoreCard.Visibility = Visibility.Collapsed;

        // The metric cards use 1, 2 or 3 columns, with thresholds at 640 and 1050.
        SummaryMetricCardsGrid.Columns = pageWidth < 640 ? 1 : pageWidth < 1050 ? 2 : 3;
        // The hardware strip goes 1, 3, 4 or 7 across. For example, a width of 1000 gives 4.
        SummaryHardwareStripGrid.Columns = pageWidth < 640 ? 1
            : pageWidth < 940 ? 3
            : pageWidth < 1340 ? 4
            : 7;
    }

    private void ApplyDriversResponsiveLayout()
    {
        if (DriversRootGrid is null)
        {
            return;
        }

        var availableWidth = MainContentWidth;
        // The scale is 1.0 below 2050 and only grows on very wide content areas.
        var pageScale = GetAdaptivePageScale(availableWidth);
        // isNarrow is tested on the unscaled available width, while most later thresholds use
        // designWidth.
        var isNarrow = availableWidth < 720;
        var mainMargin = isNarrow ? new Thickness(14, 12, 14, 18)
            : availableWidth < 1180 ? new Thickness(20, 14, 20, 20)
            : new Thickness(24, 16, 24, 22);
        // Design width is the available width minus horizontal margins, divided by the scale and
        // clamped to 560–2200. For example, 2600 available gives scale 1.30 and margins of 48, so
        // (2600−48)/1.30 ≈ 1963; the transform then renders it about 2552 wide. Below the clamp
        // the grid stays 560 wide however narrow the window is.
        var designWidth = Math.Min(2200, Math.Max(560, (availableWidth - mainMargin.Left - mainMargin.Right) / pageScale));
        var stackSidePanel = designWidth < 1380;
        DriversRootGrid.Margin = mainMargin;
        DriversRootGrid.Width = designWidth;
        // LayoutTransform scales the grid during layout, so its scaled size is what the parent
        // measures.
        DriversRootGrid.LayoutTransform = new ScaleTransform(pageScale, pageScale);

        DriversMainColumn.MinWidth = 0;
        // The side column is 22% of the design width, clamped to 326–390. For example, a design
        // width of 1600 gives 352.
        DriversSideColumn.Width = stackSidePanel
            ? new GridLength(0)
            : new GridLength(Math.Clamp(designWidth * 0.22, 326.0, 390.0));

        // When stacked, the side panel moves to row 1 and spans both columns, under the main
        // panel.
        Grid.SetRow(DriversSidePanel, stackSidePanel ? 1 : 0);
        Grid.SetRowSpan(DriversSidePanel, 1);
        Grid.SetColumn(DriversSidePanel, stackSidePanel ? 0 : 1);
        Grid.SetColumnSpan(DriversSidePanel, stackSidePanel ? 2 : 1);
        DriversSidePanel.Margin = stackSidePanel ? new Thickness(0, 14, 0, 0) : new Thickness(0);
        DriversMainPanel.Margin = stackSidePanel ? new Thickness(0) : new Thickness(0, 0, 14, 0);
        DriversTableCard.Margin = new Thickness(0);

        // The header has two breakpoints. Below 930 the badge drops to row 1. Below 650 the
        // analyze button also moves down, to row 2, and the badge widens to three columns.
        var stackHeaderActions = designWidth < 930;
        var analyzeInNewRow = designWidth < 650;
        Grid.SetRow(DriversHeaderTitlePanel, 0);
        Grid.SetColumn(DriversHeaderTitlePanel, 0);
        Grid.SetColumnSpan(DriversHeaderTitlePanel, stackHeaderActions ? 3 : 1);
        Grid.SetRow(DriversSafeBadge, stackHeaderActions ? 1 : 0);
        Grid.SetColumn(DriversSafeBadge, stackHeaderActions ? 0 : 1);
        // The badge spans 3 columns when the button has its own row, 2 when it shares row 1 with
        // the button in column 2, and 1 otherwise.
        Grid.SetColumnSpan(DriversSafeBadge, analyzeInNewRow ? 3 : stackHeaderActions ? 2 : 1);
        DriversSafeBadge.HorizontalAlignment = stackHeaderActions ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        DriversSafeBadge.Margin = stackHeaderActions ? new Thickness(0, 10, 14, 0) : new Thickness(0, 0, 14, 0);
        Grid.SetRow(AnalyzeDriversButton, analyzeInNewRow ? 2 : stackHeaderActions ? 1 : 0);
        Grid.SetColumn(AnalyzeDriversButton, analyzeInNewRow ? 0 : 2);
        Grid.SetColumnSpan(AnalyzeDriversButton, analyzeInNewRow ? 3 : 1);
        AnalyzeDriversButton.HorizontalAlignment = analyzeInNewRow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        AnalyzeDriversButton.Margin = analyzeInNewRow ? new Thickness(0, 8, 0, 0) : new Thickness(0);

        DriversActionButtonsGrid.Columns = designWidth < 620 ? 1 : 3;
        DriversSummaryCardsGrid.Columns = designWidth < 540
            ? 1
            : designWidth < 980
                ? 2
                : 4;

        // Below 820 the search box and status filter move together to row 1. The filter stays in
        // column 2 in both modes.
        var stackTableControls = designWidth < 820;
        Grid.SetRow(DriversTableIntroPanel, 0);
        Grid.SetColumn(DriversTableIntroPanel, 0);
        Grid.SetColumnSpan(DriversTableIntroPanel, stackTableControls ? 3 : 1);
        Grid.SetRow(DriverSearchBox, stackTableControls ? 1 : 0);
        Grid.SetColumn(DriverSearchBox, stackTableControls ? 0 : 1);
        Grid.SetColumnSpan(DriverSearchBox, stackTableControls ? 2 : 1);
        DriverSearchBox.Margin = stackTableControls ? new Thickness(0, 10, 10, 0) : new Thickness(0, 0, 12, 0);
        Grid.SetRow(DriverStatusFilter, stackTableControls ? 1 : 0);
        Grid.SetColumn(DriverStatusFilter, 2);
        DriverStatusFilter.Margin = stackTableControls ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        // The search column narrows to 230 when stacked. Otherwise it is 250 below a design width
        // of 1200 and 300 above.
        DriversSearchColumn.Width = stackTableControls
            ? new GridLength(230)
            : new GridLength(designWidth < 1200 ? 250 : 300);
        // The filter column width follows isNarrow, which is based on the available width rather
        // than the design width.
        DriversFilterColumn.Width = isNarrow ? new GridLength(142) : new GridLength(170);
    }

    /// <summary>
    /// Uses the same scale, margin and design-width scheme as the Drivers page, with its own
    /// breakpoints.
    /// </summary>
    private void ApplyComponentsResponsiveLayout()
    {
        if (ComponentsRootGrid is null)
        {
            return;
        }

        var availableWidth = MainContentWidth;
        var pageScale = GetAdaptivePageScale(availableWidth);
        var isNarrow = availableWidth < 720;
        var mainMargin = isNarrow ? new Thickness(14, 12, 14, 18)
            : availableWidth < 1180 ? new Thickness(20, 14, 20, 20)
            : new Thickness(24, 16, 24, 22);
        var designWidth = Math.Min(2200, Math.Max(560, (availableWidth - mainMargin.Left - mainMargin.Right) / pageScale));
        var stackSidePanel = designWidth < 1380;
        // Below 1260 the header actions leave their column and move to row 1, aligned left.
        var stackHeaderActions = designWidth < 1260;

        ComponentsRootGrid.Margin = mainMargin;
        ComponentsRootGrid.Width = designWidth;
        ComponentsRootGrid.LayoutTransform = new ScaleTransform(pageScale, pageScale);

        ComponentsHeaderActionsColumn.Width = stackHeaderActions ? new GridLength(0) : GridLength.Auto;
        Grid.SetRow(ComponentsHeaderActionsPanel, stackHeaderActions ? 1 : 0);
        Grid.SetColumn(ComponentsHeaderActionsPanel, stackHeaderActions ? 0 : 1);
        Grid.SetColumnSpan(ComponentsHeaderActionsPanel, stackHeaderActions ? 2 : 1);
        ComponentsHeaderActionsPanel.Margin = stackHeaderActions ? new Thickness(0, 12, 0, 0) : new Thickness(0);
        // The buttons stack vertically only when the available width is under 720.
        ComponentsHeaderActionsPanel.Orientation = isNarrow ? Orientation.Vertical : Orientation.Horizontal;
        ComponentsHeaderActionsPanel.HorizontalAlignment = stackHeaderActions ? HorizontalAlignment.Left : HorizontalAlignment.Right;

        if (isNarrow)
        {
            // In narrow mode each button takes the design width minus 28. For example, at the
            // minimum design width of 560 each button is 532 wide.
            var fullWidthAction = Math.Max(220, designWidth - 28);
            InstallRecommendedComponentsButton.Width = fullWidthAction;
            InstallSelectedComponentsButton.Width = fullWidthAction;
            ShowInstalledComponentsButton.Width = fullWidthAction;
            InstallRecommendedComponentsButton.Margin = new Thickness(0, 0, 0, 8);
            InstallSelectedComponentsButton.Margin = new Thickness(0, 0, 0, 8);
        }
        else
        {
            // In wider mode the buttons sit side by side at fixed widths, with an 8-pixel gap to
            // their right.
            InstallRecommendedComponentsButton.Width = 210;
            InstallSelectedComponentsButton.Width = 210;
            ShowInstalledComponentsButton.Width = 180;
            InstallRecommendedComponentsButton.Margin = new Thickness(0, 0, 8, 0);
            InstallSelectedComponentsButton.Margin = new Thickness(0, 0, 8, 0);
        }

        // The profile grid shows 1, 3 or 6 columns, with thresholds at 560 and 980.
        ComponentProfileGrid.Columns = designWidth < 560 ? 1
            : designWidth < 980 ? 3
            : 6;
        ComponentSummaryCardsGrid.Columns = designWidth < 540
            ? 1
            : designWidth < 980
                ? 2
                : 4;

        // Below 930 the search panel moves under the form to row 1 and its column is zeroed.
        var stackFormControls = designWidth < 930;
        Grid.SetRow(ComponentSearchPanel, stackFormControls ? 1 : 0);
        Grid.SetColumn(ComponentSearchPanel, stackFormControls ? 0 : 1);
        Grid.SetColumnSpan(ComponentSearchPanel, stackFormControls ? 2 : 1);
        ComponentSearchPanel.Margin = stackFormControls ? new Thickness(0, 8, 0, 0) : new Thickness(0);
        ComponentSearchColumn.Width = stackFormControls
            ? new GridLength(0)
            : new GridLength(designWidth < 1300 ? 280 : 320);

        var stackSideCards = stackSidePanel;
        // The detail column is 22.5% of the design width, clamped to 326–390. For example, 1500
        // gives 337.5. It shares the Drivers page's 1380 stacking threshold.
        ComponentDetailColumn.Width = stackSideCards
            ? new GridLength(0)
            : new GridLength(Math.Clamp(designWidth * 0.225, 326.0, 390.0));
        Grid.SetRow(ComponentDetailPanel, stackSideCards ? 1 : 0);
        Grid.SetColumn(ComponentDetailPanel, stackSideCards ? 0 : 1);
        Grid.SetColumnSpan(ComponentDetailPanel, stackSideCards ? 2 : 1);
        ComponentDetailPanel.Margin = stackSideCards ? new Thickness(0, 14, 0, 0) : new Thickness(0);
        ComponentTableCard.Margin = stackSideCards ? new Thickness(0) : new Thickness(0, 0, 14, 0);
    }

    /// <summary>
    /// Maps available width to a stepwise zoom factor. For example, 2300 gives 1.22. Anything below
    /// 2050 gives 1.0, so the design width then equals the width minus margins.
    /// </summary>
    private static double GetAdaptivePageScale(double availableWidth)
    {
        return availableWidth switch
        {
            >= 3100 => 1.38,
            >= 2500 => 1.30,
            >= 2050 => 1.22,
            _ => 1.00
        };
    }

    private void ApplyManualInstallationsResponsiveLayout()
    {
        if (ManualRootGrid is null)
        {
            return;
        }

        var pageWidth = MainContentWidth;
        // Both flags use 1160, so isNarrow is always the opposite of showManualHeaderBadge.
        var isNarrow = pageWidth < 1160;
        var showManualHeaderBadge = pageWidth >= 1160;
        // Below 1160 the badge column collapses and the badge drops to row 1, column 0, with a
        // 12-pixel top gap.
        ManualHeaderBadgeColumn.Width = showManualHeaderBadge ? GridLength.Auto : new GridLength(0);
        Grid.SetRow(ManualHeaderBadge, showManualHeaderBadge ? 0 : 1);
        Grid.SetColumn(ManualHeaderBadge, showManualHeaderBadge ? 1 : 0);
        ManualHeaderBadge.Margin = showManualHeaderBadge ? new Thickness(0) : new Thickness(0, 12, 0, 0);
        ManualSummaryCardsGrid.Columns = pageWidth < 620 ? 1 : 3;
        // The detail panel keeps a 340-pixel column only when wide. Otherwise it moves below the
        // table.
        ManualDetailColumn.Width = isNarrow ? new GridLength(0) : new GridLength(340);
        Grid.SetRow(ManualDetailPanel, isNarrow ? 1 : 0);
        Grid.SetColumn(ManualDetailPanel, isNarrow ? 0 : 1);
        ManualDetailPanel.Margin = isNarrow ? new Thickness(0, 14, 0, 0) : new Thickness(0);
        ManualTableCard.Margin = isNarrow ? new Thickness(0) : new Thickness(0, 0, 14, 0);
    }

    private void ApplyApplicationsResponsiveLayout()
    {
        // Only the summary cards grid is checked; the other Apps elements are set without their
        // own guard.
        if (AppsSummaryCardsGrid is null)
        {
            return;
        }

        var pageWidth = MainContentWidth;
        var stackHeaderActions = pageWidth < 1350;
        var compactColumns = pageWidth < 720;
        // Margins shrink to a uniform 14 below 760.
        AppsRootGrid.Margin = pageWidth < 760 ? new Thickness(14) : new Thickness(24, 18, 24, 24);

        AppsSummaryCardsGrid.Columns = pageWidth < 560 ? 1
            : pageWidth < 1080 ? 2
            : 4;
        Grid.SetRow(AppsHeaderActionsPanel, stackHeaderActions ? 1 : 0);
        Grid.SetColumn(AppsHeaderActionsPanel, stackHeaderActions ? 0 : 1);
        Grid.SetColumnSpan(AppsHeaderActionsPanel, stackHeaderActions ? 2 : 1);
        AppsHeaderActionsPanel.HorizontalAlignment = stackHeaderActions ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        AppsHeaderActionsPanel.Margin = stackHeaderActions ? new Thickness(0, 12, 0, 0) : new Thickness(0);
        // Columns drop out as width shrinks. Category hides below 720, compatibility below 1350
        // (the same flag as stacked header actions) and source below 1180. Type is collapsed at
        // every width.
        AppsCategoryColumn.Visibility = compactColumns ? Visibility.Collapsed : Visibility.Visible;
        AppsTypeColumn.Visibility = Visibility.Collapsed;
        AppsCompatibilityColumn.Visibility = stackHeaderActions ? Visibility.Collapsed : Visibility.Visible;
        AppsSourceColumn.Visibility = pageWidth < 1180 ? Visibility.Collapsed : Visibility.Visible;
        AppsNameColumn.MinWidth = compactColumns ? 210 : 255;
        // The actions column's minimum width steps down from 284 to 226 to 190 as the page
        // narrows.
        AppsActionsColumn.MinWidth = compactColumns ? 190
            : stackHeaderActions ? 226
            : 284;
    }

    private void ApplyHealthResponsiveLayout()
    {
        // All three elements are needed, because each is positioned below.
        if (HealthContentGrid is null || HealthMainPanel is null || HealthSidePanel is null)
        {
            return;
        }

        var pageWidth = MainContentWidth;
        var stackHeaderActions = pageWidth < 1050;
        Grid.SetRow(HealthHeaderActions, stackHeaderActions ? 1 : 0);
        Grid.SetColumn(HealthHeaderActions, stackHeaderActions ? 0 : 1);
        Grid.SetColumnSpan(HealthHeaderActions, stackHeaderActions ? 2 : 1);
        HealthHeaderActions.Margin = stackHeaderActions ? new Thickness(0, 12, 0, 0) : new Thickness(0);

        // Below 1320 the side panel moves under the main panel and its column becomes zero wide.
        var singleColumn = pageWidth < 1320;
        if (singleColumn)
        {
            HealthSideColumn.Width = new GridLength(0);
            Grid.SetRow(HealthSidePanel, 1);
            Grid.SetColumn(HealthSidePanel, 0);
            Grid.SetColumnSpan(HealthSidePanel, 2);
            HealthSidePanel.Margin = new Thickness(0, 12, 0, 0);
            HealthMainPanel.Margin = new Thickness(0);
        }
        else
        {
            HealthSideColumn.Width = new GridLength(340);
            Grid.SetRow(HealthSidePanel, 0);
            Grid.SetColumn(HealthSidePanel, 1);
            Grid.SetColumnSpan(HealthSidePanel, 1);
            HealthSidePanel.Margin = new Thickness(0);
            HealthMainPanel.Margin = new Thickness(0, 0, 14, 0);
        }

        // The main card only consumes its own width. Subtract the side panel and the
        // outer shell gutters so the report is not sized to the full window.
        var sidePanelWidth = singleColumn ? 0 : 340 + 14;
        // For example, a page width of 1500 with the side panel shown gives 1500−354−32 = 1114.
        // The result never goes below 360.
        var contentWidth = Math.Max(360, pageWidth - sidePanelWidth - 32);
        // The value stored in Tag is the content width minus 24 (at least 320) below 760.
        // Otherwise it is half of the width minus 30 (at least 360); for example, 1114 gives 542.
        HealthDiagnosticsList.Tag = contentWidth < 760
            ? Math.Max(320, contentWidth - 24)
            : Math.Max(360, (contentWidth - 30) / 2);

        // Below 780 the overall card spans the full width in row 0 and the category cards move to
        // row 1. The method then returns before the wide layout runs.
        if (contentWidth < 780)
        {
            HealthOverallColumn.Width = new GridLength(1, GridUnitType.Star);
            HealthCategoriesColumn.Width = new GridLength(0);
            Grid.SetRow(HealthOverallCard, 0);
            Grid.SetColumn(HealthOverallCard, 0);
            Grid.SetColumnSpan(HealthOverallCard, 2);
            HealthOverallCard.Width = double.NaN;
            HealthOverallCard.Margin = new Thickness(0, 0, 0, 12);
            HealthOverallCard.MinHeight = 220;
            Grid.SetRow(HealthCategoryCards, 1);
            Grid.SetColumn(HealthCategoryCards, 0);
            Grid.SetColumnSpan(HealthCategoryCards, 2);
            HealthCategoryCards.Width = double.NaN;
            var compactCategoryColumns = contentWidth < 620 ? 1
                : contentWidth < 900 ? 2
                : 3;
            // The category column count is stored in Tag rather than applied here.
            HealthCategoryCards.Tag = compactCategoryColumns;
            var systemSummaryColumns = contentWidth < 620 ? 1
                : contentWidth < 900 ? 2
                : 3;
            var systemSummaryWidth = Math.Max(480, contentWidth - 28);
            // Each card's width is the summary width less 8 per column, divided by the column
            // count, and at least 190. For example, a content width of 700 gives 2 columns and a
            // width of 672, so (672−16)/2 = 328.
            HealthSystemSummaryCards.Tag = Math.Max(190, (systemSummaryWidth - systemSummaryColumns * 8) / systemSummaryColumns);
            return;
        }

        // In the wide layout the overall card has a fixed 360 column and the category cards take
        // the rest.
        HealthOverallColumn.Width = new GridLength(360);
        HealthCategoriesColumn.Width = new GridLength(1, GridUnitType.Star);
        Grid.SetRow(HealthOverallCard, 0);
        Grid.SetColumn(HealthOverallCard, 0);
        Grid.SetColumnSpan(HealthOverallCard, 1);
        HealthOverallCard.Width = double.NaN;
        HealthOverallCard.Margin = new Thickness(0, 0, 12, 10);
        HealthOverallCard.MinHeight = 310;
        Grid.SetRow(HealthCategoryCards, 0);
        Grid.SetColumn(HealthCategoryCards, 1);
        Grid.SetColumnSpan(HealthCategoryCards, 1);
        // The category width is what remains after the 360 column and its 12-pixel margin. For
        // example, 1114 leaves 742, which is enough for 3 columns.
        var categoryWidth = Math.Max(0, contentWidth - 360 - 12);
        HealthCategoryCards.Width = double.NaN;
        HealthCategoryCards.Tag = categoryWidth >= 650 ? 3 : 2;
        var systemWidth = Math.Max(760, contentWidth - 28);
        // The system summary is split into six cards after 48 pixels of spacing, each at least
        // 190. For example, 1114 gives 1086, then (1086−48)/6 = 173, which the floor raises to
        // 190.
        HealthSystemSummaryCards.Tag = Math.Max(190, (systemWidth - 48) / 6);
    }
}
