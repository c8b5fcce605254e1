/*
 * The window loads the saved manager data, restores the chosen flavor tab and then creates the
 * scanner device manager with itself as listener, so scanner changes reach ScannerDeviceChanged.
 * Each flavor has its own FlavorData. ShowFlavor and ShowScannerState rebuild the CSV summary, the
 * column grid and the button states from that data and the current scanner, and they run again
 * after any change to the tab, scanner, CSV or licence. Column check boxes and mapping combo boxes
 * write straight into the selected FlavorData, which is saved on close and after a successful
 * activation. Scanner operations await the device manager and report through ShowResult.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CYTEREX.Data;
using CYTEREX.Device;
using JalveRix;
using Microsoft.Win32;
using NLog;

namespace CYTEREX.UserInterface
{
	/// <summary>
	/// The program's only window: joins the settings, the provided CSV, the licences and the scanner operations.
	/// </summary>
	public partial class MainWindow : Window, IScannerDeviceManagerListener
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly ManagerData data;
		private readonly ScannerDeviceManager deviceManager;
		/// <summary>
		/// Holds the last value passed to ScannerDeviceChanged, and is null while no scanner is
		/// connected.
		/// </summary>
		private ScannerDeviceInfo? scanner;

		public MainWindow()
		{
			data = ManagerData.Load();
			InitializeComponent();
			FlavorTabs.SelectedIndex = (int) data.SelectedTab;
			// The handler is subscribed only after the saved index is restored, so restoring does
			// not run it. ShowFlavor is then called once by hand, while scanner is still null, so
			// every scanner button starts disabled.
			FlavorTabs.SelectionChanged += FlavorTabs_SelectionChanged;
			ShowFlavor();
			deviceManager = new ScannerDeviceManager(SynchronizationContext.Current, this);
		}

		/// <summary>
		/// Reads the saved value rather than the tab control. The SelectionChanged handler keeps
		/// the two in step.
		/// </summary>
		private Flavor SelectedFlavor => data.SelectedTab;

		private FlavorData SelectedData => data.Data(SelectedFlavor);

		private void Window_Closed(object sender, EventArgs e)
		{
			ManagerData.Save(data);
		}

		public void ScannerDeviceChanged(ScannerDeviceInfo? newScannerDeviceOrNull)
		{
			scanner = newScannerDeviceOrNull;
			ScannerTitle.Text = scanner?.Title ?? "Čtečka není připojena";
			ScannerSubtitle.Text = scanner?.Subtitle ?? "";
			ScannerId.Text = scanner == null ? "" : "ID čtečky: " + scanner.Value.DeviceId;
			ShowScannerState();
		}

		private void FlavorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The cast needs the tab order to match the numbering of Flavor.
			data.SelectedTab = (Flavor) FlavorTabs.SelectedIndex;
			ShowFlavor();
		}

		private void ShowFlavor()
		{
			var csv = SelectedData.ProvidedCsvData;
			CsvInfo.Text = csv == null
				? "Bez podkladů (slepá inventura)"
				: $"Načteno {csv.ColumnData.Count} řádků, {csv.ColumnNames.Length} sloupců";
			ShowColumns();
			ShowScannerState();
		}

		/// <summary>
		/// The licence panel shows only when a scanner is connected but unlicensed for this flavor.
		/// For example, a licensed, unlocked scanner with FlavorHasOutput true and
		/// FlavorHasConfiguration false enables Upload, Download and DeleteOutput, and disables
		/// DeleteConfiguration.
		/// </summary>
		private void ShowScannerState()
		{
			var flavor = (int) SelectedFlavor;
			var licensed = scanner != null && SelectedData.IsLicensed(scanner.Value.DeviceId, SelectedFlavor);
			// licensed is false whenever scanner is null, so the && keeps scanner.Value from being
			// read without a scanner. The flags are indexed by the flavor's integer value.
			var locked = licensed && scanner.Value.Locked[flavor];
			var ready = licensed && !locked;
			LicensePanel.Visibility = scanner != null && !licensed ? Visibility.Visible : Visibility.Collapsed;
			LockedInfo.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
			UploadButton.IsEnabled = ready;
			DeleteConfigurationButton.IsEnabled = ready && scanner.Value.FlavorHasConfiguration[flavor];
			DownloadButton.IsEnabled = ready && scanner.Value.FlavorHasOutput[flavor];
			DeleteOutputButton.IsEnabled = DownloadButton.IsEnabled;
		}

		#region Columns

		/// <summary>
		/// Rebuilds the whole grid from scratch, with one row per column enabled for this flavor:
		/// name, input box (unless NeverInInput), output box and CSV mapping. The Property flavor
		/// uses EnableProperty, and every other flavor uses EnableGoods.
		/// </summary>
		private void ShowColumns()
		{
			var flavorData = SelectedData;
			var csv = flavorData.ProvidedCsvData;
			var flavorFlag = SelectedFlavor == Flavor.Property ? ColumnFlag.EnableProperty : ColumnFlag.EnableGoods;
			ColumnsGrid.Children.Clear();
			ColumnsGrid.RowDefinitions.Clear();
			foreach (var column in Column.Columns.Where(c => c.Has(flavorFlag)))
			{
				var row = ColumnsGrid.RowDefinitions.Count;
				ColumnsGrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
				AddToColumnsGrid(new TextBlock {Text = column.Name, ToolTip = column.Description}, row, 0);
				if (!column.Has(ColumnFlag.NeverInInput))
				{
					AddToColumnsGrid(ColumnCheckBox("Vstup", flavorData.InEnabledColumns, column,
						column.Has(ColumnFlag.ForceInput), csv == null), row, 1);
				}
				AddToColumnsGrid(ColumnCheckBox("Výstup", flavorData.OutEnabledColumns, column,
					column.Has(ColumnFlag.ForceOutput), csv == null), row, 2);

				// In blind mode the list has no items. Mapping stays disabled until a CSV is
				// loaded and the column is ticked as input.
				var mapping = new ComboBox
				{
					ItemsSource = csv?.ColumnNames,
					IsEnabled = csv != null && flavorData.InEnabledColumns.Contains(column),
				};
				// The saved mapping is applied before the handler is attached, so restoring it
				// writes nothing back. A saved name that is missing from the current headers stays
				// unselected.
				if (flavorData.InColumnMappings.TryGetValue(column, out var mapped))
					mapping.SelectedItem = mapped;
				mapping.SelectionChanged += (sender, e) => flavorData.InColumnMappings[column] = (string) mapping.SelectedItem;
				AddToColumnsGrid(mapping, row, 3);
			}
		}

		/// <summary>
		/// A forced column shows as checked without being added to the set. The box is disabled
		/// when forced, when its DependsOn column is absent from the same set, or when the column
		/// has DisableWhenBlind and no CSV is loaded.
		/// </summary>
		private CheckBox ColumnCheckBox(string label, CYTEREX.Util.SortedSet<Column> columns, Column column, bool forced, bool blind)
		{
			var dependsOnUnchecked = column.DependsOn != null && !columns.Contains(column.DependsOn);
			var checkBox = new CheckBox
			{
				Content = label,
				IsChecked = forced || columns.Contains(column),
				IsEnabled = !forced && !dependsOnUnchecked && !(blind && column.Has(ColumnFlag.DisableWhenBlind)),
			};
			checkBox.Click += (sender, e) =>
			{
				if (checkBox.IsChecked == true)
				{
					columns.Add(column);
				}
				else
				{
					columns.Remove(column);
					// Only direct dependents are removed. If B depends on A, unticking A removes
					// both A and B, and the rebuild then shows B unticked and disabled.
					foreach (var dependent in Column.Columns.Where(c => Equals(c.DependsOn, column)))
						columns.Remove(dependent);
				}
				// The rebuild refreshes the dependents' enabled state and the mapping boxes, which
				// depend on the input set.
				ShowColumns();
			};
			return checkBox;
		}

		private void AddToColumnsGrid(FrameworkElement element, int row, int column)
		{
			element.Margin = new Thickness(0, 2, 12, 2);
			Grid.SetRow(element, row);
			Grid.SetColumn(element, column);
			ColumnsGrid.Children.Add(element);
		}

		#endregion

		#region Licence

		private void LicenseKeyBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			var selectionStart = LicenseKeyBox.SelectionStart;
			var selectionEnd = selectionStart + LicenseKeyBox.SelectionLength;
			var formatted = LicenseKeyManager.FormatLicenseKey(LicenseKeyBox.Text, true, ref selectionStart, ref selectionEnd);
			// Text is reassigned only when formatting changed it, because the assignment raises
			// TextChanged again. On that second pass the text already matches, which stops the
			// recursion.
			if (formatted != LicenseKeyBox.Text)
			{
				LicenseKeyBox.Text = formatted;
				LicenseKeyBox.Select(selectionStart, selectionEnd - selectionStart);
			}
			ActivateButton.IsEnabled = LicenseKeyManager.CouldLicenseBeValid(LicenseKeyManager.FormatLicenseKey(formatted, false));
		}

		private void ActivateButton_Click(object sender, RoutedEventArgs e)
		{
			// Does nothing without a connected scanner. Any result outside the listed cases shows
			// no message.
			if (scanner == null)
				return;
			switch (SelectedData.License(scanner.Value.DeviceId, LicenseKeyBox.Text, SelectedFlavor))
			{
				case FlavorData.LicenseAttemptResult.Ok:
					// A successful activation is saved at once, not only when the window closes.
					ManagerData.Save(data);
					LicenseKeyBox.Clear();
					ShowScannerState();
					Inform("Čtečka byla aktivována.", MessageBoxImage.Information);
					break;
				case FlavorData.LicenseAttemptResult.InvalidKey:
					Inform("Licenční klíč není platný.", MessageBoxImage.Warning);
					break;
				case FlavorData.LicenseAttemptResult.InvalidKeyWrongFlavor:
					Inform("Licenční klíč je určen pro jiný druh inventury.", MessageBoxImage.Warning);
					break;
				case FlavorData.LicenseAttemptResult.AlreadyUsedKey:
					Inform("Tento licenční klíč už byl použit pro jinou čtečku.", MessageBoxImage.Warning);
					break;
			}
		}

		#endregion

		#region Provided data

		private void LoadCsvButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog {Filter = "Soubory CSV (*.csv)|*.csv|Všechny soubory (*.*)|*.*"};
			if (dialog.ShowDialog(this) != true)
				return;
			var csv = CsvData.Load(dialog.FileName);
			// On a null result the previously provided CSV is kept.
			if (csv == null)
			{
				Inform("Soubor nelze použít: chybí v něm záhlaví, nebo má některý řádek jiný počet sloupců než záhlaví.",
					MessageBoxImage.Warning);
				return;
			}
			// An ambiguous load is still accepted after the warning.
			if (csv.AmbiguousLoad)
			{
				Inform("Některé buňky souboru se nepodařilo přečíst jednoznačně. Zkontrolujte prosím jejich obsah.",
					MessageBoxImage.Warning);
			}
			SelectedData.ProvidedCsvData = csv;
			ShowFlavor();
		}

		private void BlindButton_Click(object sender, RoutedEventArgs e)
		{
			// Only the CSV is dropped. The chosen input and output columns and the mappings stay
			// in FlavorData.
			SelectedData.ProvidedCsvData = null;
			ShowFlavor();
		}

		#endregion

		#region Scanner operations

		private async void UploadButton_Click(object sender, RoutedEventArgs e)
		{
			// The flavor is captured before any await, so switching tabs during the upload does
			// not change its target.
			var flavor = SelectedFlavor;
			var stream = new MemoryStream();
			var result = SelectedData.CreateConfigurationJsonData(stream, flavor);
			// Only these two results abort. With any other result the upload goes ahead, after the
			// remaining problems and the IDs with conflicting descriptions are shown as one
			// warning.
			switch (result.Success)
			{
				case FlavorData.CreateConfigurationResult.Result.UnmappedColumns:
					Inform("Některý vstupní sloupec nemá přiřazený sloupec z CSV. Konfigurace nebyla nahrána.",
						MessageBoxImage.Warning);
					return;
				case FlavorData.CreateConfigurationResult.Result.DuplicateEntries:
					Inform("Podklady obsahují opakované položky. Konfigurace nebyla nahrána.\r\n\r\n"
					       + string.Join("\r\n", result.Problems), MessageBoxImage.Warning);
					return;
			}

			var warnings = result.Problems.ToList();
			if (result.AssetIdsWithMultipleDescriptions.Count > 0)
				warnings.Add("Položky s více různými popisy: " + string.Join(", ", result.AssetIdsWithMultipleDescriptions));
			if (result.LocationIdsWithMultipleDescriptions.Count > 0)
				warnings.Add("Umístění s více různými popisy: " + string.Join(", ", result.LocationIdsWithMultipleDescriptions));
			if (warnings.Count > 0)
				Inform(string.Join("\r\n", warnings), MessageBoxImage.Warning);

			// Writing the JSON left the position at the end, so the stream is rewound before the
			// upload reads it.
			stream.Position = 0;
			ShowResult(await deviceManager.UploadConfiguration(flavor, stream), "Konfigurace byla nahrána do čtečky.");
		}

		private async void DeleteConfigurationButton_Click(object sender, RoutedEventArgs e)
		{
			ShowResult(await deviceManager.DeleteConfiguration(SelectedFlavor), "Konfigurace byla ze čtečky smazána.");
		}

		private async void DownloadButton_Click(object sender, RoutedEventArgs e)
		{
			// Captured before the dialog and the await, as in the upload.
			var flavor = SelectedFlavor;
			var dialog = new SaveFileDialog {Filter = "Soubory CSV (*.csv)|*.csv", DefaultExt = ".csv"};
			if (dialog.ShowDialog(this) != true)
				return;
			var result = await deviceManager.DownloadDeleteOutput(flavor, dialog.FileName, DeleteAfterDownloadBox.IsChecked == true);
			ShowResult(result, "Výstup byl stažen.");
			if (result == ScannerDeviceManager.DeviceOperationResult.Success)
				WindowsExplorer.ShowFile(dialog.FileName);
		}

		private async void DeleteOutputButton_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(this, "Opravdu smazat výstup ze čtečky? Pokud nebyl stažen, bude ztracen.", Title,
				    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;
			// A null file name with deletion set deletes the output without saving it.
			ShowResult(await deviceManager.DownloadDeleteOutput(SelectedFlavor, null, true), "Výstup byl ze čtečky smazán.");
		}

		private void ShowResult(ScannerDeviceManager.DeviceOperationResult result, string successMessage)
		{
			Log.Info("Device operation result: {0}", result);
			// Every result is logged. Results outside these four cases show no message.
			switch (result)
			{
				case ScannerDeviceManager.DeviceOperationResult.Success:
					Inform(successMessage, MessageBoxImage.Information);
					break;
				case ScannerDeviceManager.DeviceOperationResult.Disconnected:
					Inform("Čtečka byla odpojena.", MessageBoxImage.Warning);
					break;
				case ScannerDeviceManager.DeviceOperationResult.Error:
					Inform("Operace se čtečkou se nezdařila.", MessageBoxImage.Error);
					break;
				case ScannerDeviceManager.DeviceOperationResult.Locked:
					Inform("Na čtečce právě probíhá inventura, operaci nelze provést.", MessageBoxImage.Warning);
					break;
			}
		}

		#endregion

		private void Inform(string message, MessageBoxImage image)
		{
			// Uses the window as owner and its Title as the caption.
			MessageBox.Show(this, message, Title, MessageBoxButton.OK, image);
		}
	}
}
