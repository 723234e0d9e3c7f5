/*
 * Builds the columns of a DataGrid from the columns of a DataTable. Each DataColumn becomes one
 * grid column bound one-way to its column name. Columns tagged with the Image capture type show a
 * 32 by 32 picture through a cell template, and all others show text. New columns are appended to
 * whatever the grid already holds.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelvoVia.DataModel.DocumentTree;

namespace MelvoVia.Wpf.Helpers {
    internal class DataGridHelper {

        /// <summary>
        /// Nothing here clears dataGrid.Columns, so calling this again with the same table adds a
        /// second set of columns.
        /// </summary>
        public static void GenerateColumns(DataTable targetTable, DataGrid dataGrid) {
            foreach (DataColumn dc in targetTable.Columns) {
                if (IsImage(dc)) {
                    var imageTemplateColumn = new DataGridTemplateColumn();

                    imageTemplateColumn.Header = dc.ColumnName;
                    // The cell template is built in code with FrameworkElementFactory, so the
                    // binding path can be the column name known only at run time.
                    var factory = new FrameworkElementFactory(typeof(Image));

                    var binding = new Binding(dc.ColumnName) {
                        Mode = BindingMode.OneWay
                    };

                    factory.SetValue(Image.SourceProperty, binding);
                    factory.SetValue(Image.HeightProperty, 32.0);
                    factory.SetValue(Image.WidthProperty, 32.0);
                    var cellTemplate = new DataTemplate();
                    cellTemplate.VisualTree = factory;

                    imageTemplateColumn.CellTemplate = cellTemplate;
                    dataGrid.Columns.Add(imageTemplateColumn);
                } else {
                    var b = new Binding(dc.ColumnName) {
                        Mode = BindingMode.OneWay
                    };
                    // Auto width sizes the column to its content, but MaxWidth stops long text
                    // from widening it past 150.
                    dataGrid.Columns.Add(new DataGridTextColumn() { Binding = b, Header = dc.ColumnName, MaxWidth = 150, Width = DataGridLength.Auto });
                }
            }
        }

        private static bool IsImage(DataColumn dc) {
            // The type test makes a missing property (null), or a value of another type, count as
            // not an image instead of throwing on the cast.
            return dc.ExtendedProperties["DataCaptureType"] is DataCaptureType
                                                                                     && ((DataCaptureType)dc.ExtendedProperties["DataCaptureType"]) == DataCaptureType.Image;
        }

        private static bool IsHRef(DataColumn dc) {
            return dc.ExtendedProperties["DataCaptureType"] is DataCaptureType
                                                                                     && ((DataCaptureType)dc.ExtendedProperties["DataCaptureType"]) == DataCaptureType.HRef;
        }
    }
}
