/*
 * Builds the well layout of a 384-well plate (16 rows by 24 columns) and a 96-well plate (8 by
 * 12). Each Initialize fills one WellRowViewModel per row with WellViewModels named by row letter
 * and column number. The finished rows are then assigned to WellRow in a single step.
 */
using Obnodex.Core.DataClasses;
using System.Collections.Generic;

namespace Obnodex.WellAssignments.ViewModels
{
    public class Plate384WellViewModel : PlateViewModelBase
    {
        public Plate384WellViewModel(int plateId) : base(plateId) { }

        public override void Initialize()
        {
            int rows = 16;
            int columns = 24;
            List<WellRowViewModel> rowsList = new List<WellRowViewModel>();
            var index = 0;
            var columnIndex = 1;
            for (int r = 1; r < rows + 1; r++)
            {
                var row = new WellRowViewModel();
                for (int c = 1; c < columns + 1; c++)
                {
                    // Row 1 maps to character 65, which is 'A', so the well in row 2 and column 5
                    // is named "B5".
                    var wellName = ((char)(r + 64)).ToString() + c.ToString();
                    // Index counts the wells row by row from 0; on this plate, B1 has Index 24.
                    // IndexColumn counts the wells column by column from 1; A1 is 1, B1 is 2, A2
                    // is 17 and P24 is 384.
                    var wellViewModel = new WellViewModel
                    {
                        Column = c,
                        Row = r,
                        RowName = (char)(r + 64),
                        Index = index,
                        Name = wellName,
                        IndexColumn = columnIndex,
                        PlateId = PlateId,
                    };
                    index++;
                    // Moving one column to the right skips a whole column of wells in column-major
                    // order, so the count goes up by the number of rows.
                    columnIndex += rows;
                    row.Wells.Add(wellViewModel);
                }

                rowsList.Add(row);
                // This resets the count to the number of the next row, which is the IndexColumn of
                // that row's first well.
                columnIndex = rowsList.Count + 1;
            }

            WellRow = new FullyObservableCollection<WellRowViewModel>(rowsList);
        }
    }

    public class Plate96WellViewModel : PlateViewModelBase
    {
        public Plate96WellViewModel(int plateId) : base(plateId) { }

        public override void Initialize()
        {
            int rows = 8;
            int columns = 12;
            List<WellRowViewModel> rowsList = new List<WellRowViewModel>();
            var index = 0;
            var columnIndex = 1;
            for (int r = 1; r < rows + 1; r++)
            {
                var row = new WellRowViewModel();
                for (int c = 1; c < columns + 1; c++)
                {
                    var wellName = ((char)(r + 64)).ToString() + c.ToString();
                    // On this plate, A1 is 1, B1 is 2, A2 is 9 and H12 is 96 in IndexColumn; B1
                    // has Index 12.
                    var wellViewModel = new WellViewModel
                    {
                        Column = c,
                        Row = r,
                        RowName = (char)(r + 64),
                        Index = index,
                        Name = wellName,
                        IndexColumn = columnIndex,
                        PlateId = PlateId
                    };
                    index++;
                    columnIndex += rows;
                    row.Wells.Add(wellViewModel);
                }

                rowsList.Add(row);
                columnIndex = rowsList.Count + 1;
            }

            WellRow = new FullyObservableCollection<WellRowViewModel>(rowsList);
        }
    }
}
