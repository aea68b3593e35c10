/*
 * Loads a meta file, lists the critical regions that have a bleedout type for six fixed ped keys
 * in a grid grouped by archetype, lets the user edit them one at a time or in bulk, and writes a
 * copy. Loading parses the raw text with line info and wraps each chosen region in an ArterialZone
 * that keeps its XElement. Edits change only the ArterialZone properties and never the XML tree,
 * so at save time the tree still holds the loaded values and serves as the baseline for spotting
 * changes. Saving patches only the lines of changed elements in the original text and leaves every
 * other line as read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using System.Xml.Linq;

namespace ArterialBleedoutModifier
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Raw text of the opened file. Save splits this same text into lines, which is what makes
        /// the parser's line numbers valid indexes; null or empty means no file has been opened.
        /// </summary>
        private string _originalFileContent;
        /// <summary>
        /// Bound to the grid as its ItemsSource, and cleared and refilled by each open.
        /// </summary>
        private readonly ObservableCollection<ArterialZone> _arterialZones = new ObservableCollection<ArterialZone>();
        
        // Peds we care about
        private readonly string[] _targetPedKeys = new[]
        {
            "LAW_SHERIFF", "LAWLEADER_PED_DAMAGE", "STANDARD_FEMALE_PED_DAMAGE",
            "STANDARD_PED_DAMAGE", "BRUISER_PED_DAMAGE", "STANDARD_PED_KID_DAMAGE"
        };

        public MainWindow()
        {
            InitializeComponent();
            DataGridZones.ItemsSource = _arterialZones;
            
            // Grouping collection view source
            ICollectionView view = CollectionViewSource.GetDefaultView(DataGridZones.ItemsSource);
            // Grouping on the Archetype property gives one grid group per ped key.
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("Archetype");
            view.GroupDescriptions.Add(groupDescription);
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Meta Files (*.meta)|*.meta|All files (*.*)|*.*",
                Title = "Open peddamageinfo.meta"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The text is stored before parsing, so a later save splits exactly the text
                    // that was parsed.
                    _originalFileContent = File.ReadAllText(openFileDialog.FileName);
                    _arterialZones.Clear();

                    // PreserveWhitespace keeps element text as written, and SetLineInfo records
                    // each element's line so save can find it; without SetLineInfo, LineNumber
                    // would be 0.
                    var doc = XDocument.Parse(_originalFileContent, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
                    
                    foreach (var targetKey in _targetPedKeys)
                    {
                        // Only the first Item anywhere in the document with that key attribute is
                        // used, and keys absent from the file are skipped.
                        var pedElement = doc.Descendants("Item").FirstOrDefault(el => (string)el.Attribute("key") == targetKey);
                        if (pedElement == null) continue;

                        var criticalRegions = pedElement.Element("CriticalRegions");
                        if (criticalRegions == null) continue;

                        // Regions are the direct Item children of CriticalRegions, read in
                        // document order.
                        foreach (var region in criticalRegions.Elements("Item"))
                        {
                            // Filter to only include arterials
                            var bleedoutType = region.Element("BleedoutType");
                            // A region counts only when it has a BleedoutType element with
                            // non-blank text; regions with a missing or empty one stay out of the
                            // grid and are left as they are on save.
                            if (bleedoutType != null && !string.IsNullOrWhiteSpace(bleedoutType.Value))
                            {
                                var chanceElem = region.Element("BleedoutChanceIfEnabled");
                                var infoFlags = region.Element("DamageInfoFlags");
                                var dmgModifier = region.Element("DamageModifier");

                                // A missing chance element or value attribute gives a null string,
                                // which DecimalToPercent turns into "0"; missing flag or modifier
                                // elements show as empty text.
                                var zone = new ArterialZone
                                {
                                    Archetype = targetKey,
                                    ZoneKey = (string)region.Attribute("key"),
                                    BleedoutChancePercent = DecimalToPercent((string)chanceElem?.Attribute("value")),
                                    DamageInfoFlags = infoFlags?.Value ?? "",
                                    DamageModifier = dmgModifier?.Value ?? "",
                                    BleedoutType = bleedoutType.Value,
                                    XmlElement = region // Store reference for easier saving
                                };
                                _arterialZones.Add(zone);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any read or parse error lands here, with the grid already cleared and the
                    // stored text already replaced by the new file's.
                    MessageBox.Show("Failed to load or parse the file.\n\nError: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void DataGridZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The single-edit boxes mirror a zone only when exactly one row is selected; for none
            // or several they are blanked and the chance box is enabled again.
            if (DataGridZones.SelectedItems.Count == 1)
            {
                var selected = (ArterialZone)DataGridZones.SelectedItem;
                txtSingleChance.Text = selected.BleedoutChancePercent;
                txtSingleFlags.Text = selected.DamageInfoFlags;
                txtSingleModifier.Text = selected.DamageModifier;
                txtSingleType.Text = selected.BleedoutType;
                
                // If locked, disable chance editing for single mode
                txtSingleChance.IsEnabled = !selected.IsChanceLocked;
            }
            else
            {
                txtSingleChance.Text = "";
                txtSingleFlags.Text = "";
                txtSingleModifier.Text = "";
                txtSingleType.Text = "";
                txtSingleChance.IsEnabled = true;
            }
        }

        private void ApplySingleChange_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridZones.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select a single zone.", "Selection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selected = (ArterialZone)DataGridZones.SelectedItem;
            // A locked chance keeps its current value even if the box text differs, while the
            // other three fields are copied as typed, blanks included.
            if (!selected.IsChanceLocked)
            {
                selected.BleedoutChancePercent = FormatAndClampPercent(txtSingleChance.Text);
            }
            
            selected.DamageInfoFlags = txtSingleFlags.Text;
            selected.DamageModifier = txtSingleModifier.Text;
            selected.BleedoutType = txtSingleType.Text;
        }

        private void ApplyMultiChange_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = DataGridZones.SelectedItems.Cast<ArterialZone>().ToList();
            if (selectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more zones.", "Selection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Counts zones where at least one field was written, not fields; a zone whose only
            // requested change was a locked chance is not counted.
            int updates = 0;
            foreach (var item in selectedItems)
            {
                bool itemUpdated = false;

                // A blank multi-edit box means leave that field alone, so only filled boxes are
                // applied to each selected zone.
                if (!string.IsNullOrWhiteSpace(txtMultiChance.Text) && !item.IsChanceLocked)
                {
                    item.BleedoutChancePercent = FormatAndClampPercent(txtMultiChance.Text);
                    itemUpdated = true;
                }

                if (!string.IsNullOrWhiteSpace(txtMultiFlags.Text))
                {
                    item.DamageInfoFlags = txtMultiFlags.Text;
                    itemUpdated = true;
                }
                
                if (!string.IsNullOrWhiteSpace(txtMultiModifier.Text))
                {
                    item.DamageModifier = txtMultiModifier.Text;
                    itemUpdated = true;
                }

                if (!string.IsNullOrWhiteSpace(txtMultiType.Text))
                {
                    item.BleedoutType = txtMultiType.Text;
                    itemUpdated = true;
                }
                
                if (itemUpdated) updates++;
            }

            MessageBox.Show($"Changes applied to {updates} zones. Locked items were skipped.", "Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SaveAsFile_Click(object sender, RoutedEventArgs e)
        {
            // Nothing can be saved before a file is opened, because the line rewrite works on the
            // stored original text.
            if (string.IsNullOrEmpty(_originalFileContent))
            {
                MessageBox.Show("No file is open to save.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Meta Files (*.meta)|*.meta|All files (*.*)|*.*",
                Title = "Save Modified peddamageinfo.meta"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Splitting on all three line-ending forms matches how the XML reader counts
                    // lines, so LineNumber - 1 indexes the element's line; the file is rejoined
                    // with Environment.NewLine, so line endings may change on save.
                    var lines = new List<string>(_originalFileContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));

                    foreach (var zone in _arterialZones)
                    {
                        var chanceElement = zone.XmlElement.Element("BleedoutChanceIfEnabled");
                        // The chance line is rewritten only when the percent differs from the
                        // loaded one, so an untouched 0.255 is not rounded to 0.260000.
                        if (chanceElement != null && zone.BleedoutChancePercent != DecimalToPercent((string)chanceElement.Attribute("value")))
                        {
                            // XML line info
                            var lineInfo = (IXmlLineInfo)chanceElement;
                            // XML line numbers start at 1, while list indexes start at 0.
                            int lineIndex = lineInfo.LineNumber - 1;
                            
                            // A changed chance is written with six decimals, e.g. 25 -> 0.250000.
                            string newDecimalVal = PercentToDecimal(zone.BleedoutChancePercent);
                            
                            // Every value attribute on that line, in either quote style, is
                            // replaced with the double-quoted new value, so only a chance element
                            // on its own line changes nothing else.
                            lines[lineIndex] = Regex.Replace(
                                lines[lineIndex], 
                                @"value\s*=\s*(""|').*?\1", 
                                $@"value=""{newDecimalVal}""");
                        }

                        // Each text field goes through UpdateTextElement, which compares against
                        // the loaded XML value and leaves lines for unchanged fields alone.
                        UpdateTextElement(lines, zone.XmlElement, "DamageInfoFlags", zone.DamageInfoFlags);
                        UpdateTextElement(lines, zone.XmlElement, "DamageModifier", zone.DamageModifier);
                        UpdateTextElement(lines, zone.XmlElement, "BleedoutType", zone.BleedoutType);
                    }

                    // Lines not touched above are written exactly as read, apart from their line
                    // endings.
                    File.WriteAllText(saveFileDialog.FileName, string.Join(Environment.NewLine, lines));
                    MessageBox.Show("File successfully saved to:\n" + saveFileDialog.FileName, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occurred while saving the file.\n\nError: " + ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Rewrites one child element of a region in place within the line list. It compares
        /// trimmed text with the XElement's loaded value, so a difference in surrounding whitespace
        /// alone makes no edit, and it finds the line through IXmlLineInfo.
        /// </summary>
        private void UpdateTextElement(List<string> lines, XElement parent, string elementName, string newValue)
        {
            var elem = parent.Element(elementName);
            if (elem == null) return;
            
            string currentVal = (elem.Value ?? "").Trim();
            string targetVal = (newValue ?? "").Trim();
            
            if (currentVal == targetVal) return; // No change needed
            
            var lineInfo = (IXmlLineInfo)elem;
            int lineIndex = lineInfo.LineNumber - 1;
            string line = lines[lineIndex];
            
            // Match the tag which is typically on its own line: e.g., "    <DamageInfoFlags>Killed By Crash</DamageInfoFlags>"
            var pattern = $@"^(\s*)(<{elementName}>.*?</{elementName}>|<{elementName}\s*/>)";
            // The pattern is anchored at the line start, so if the element spans several lines or
            // follows another tag on its line, the match fails and the value is not written.
            var match = Regex.Match(line, pattern);
            
            if (match.Success)
            {
                // Group 1 keeps the original indentation, so the rebuilt line lines up with its
                // neighbours.
                string indent = match.Groups[1].Value;
                string newLine;
                if (string.IsNullOrEmpty(targetVal))
                {
                    // An empty value is written as a self-closing tag, for example <BleedoutType
                    // />.
                    newLine = $"{indent}<{elementName} />";
                }
                else
                {
                    // The value is XML-escaped, so & < > keep the file well-formed.
                    newLine = $"{indent}<{elementName}>{new XText(targetVal)}</{elementName}>";
                }
                lines[lineIndex] = newLine;
            }
        }

        // XML format utility functions
        private string DecimalToPercent(string decimalStr)
        {
            // InvariantCulture reads the file's dot decimals whatever the machine locale, so
            // "0.25" gives 25; null or unparsable input gives "0".
            if (double.TryParse(decimalStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                // Math.Round sends an exact half to the even whole number, so "0.125" gives 12.5
                // and then 12.
                return Math.Round(val * 100).ToString();
            }
            return "0";
        }

        /// <summary>
        /// Turns a percent back into the file's decimal form with six places after clamping to
        /// 0..100: "45" gives 0.450000, "-3" gives 0.000000, and unparsable text gives 0.000000.
        /// </summary>
        private string PercentToDecimal(string percentStr)
        {
            if (double.TryParse(percentStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                val = Math.Max(0, Math.Min(100, val)); // Clamp 0-100
                return (val / 100.0).ToString("F6", CultureInfo.InvariantCulture);
            }
            return "0.000000";
        }
        
        /// <summary>
        /// Normalises typed percent text for display by clamping to 0..100 and rounding to a whole
        /// number: "37.6" gives "38", "150" gives "100", and unparsable text gives "0". Save later
        /// turns this whole number into the decimal.
        /// </summary>
        private string FormatAndClampPercent(string percentStr)
        {
             if (double.TryParse(percentStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
             {
                val = Math.Max(0, Math.Min(100, val));
                return Math.Round(val).ToString(); // simple int display back
             }
             return "0";
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the app at once, and edits not yet saved are not written.
            Application.Current.Shutdown();
        }
    }
}
