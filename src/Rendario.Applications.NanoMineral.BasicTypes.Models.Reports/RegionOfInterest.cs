/*
 * Entity Framework Core entities for regions of interest and their modal mineralogy rows, plus
 * plain area types. A RegionOfInterest keeps its rectangle as four mapped integer columns. Each
 * ModalMinRoiRecord holds one range's pixel area within one region and points back to it through
 * RegionOfInterestId; BulkMineralArea.FromRoiRecords sums these records per range. The private
 * constructors are for EF Core, which passes an ILazyLoader to the one that takes it, so
 * ModalMinRecords can be fetched on demand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models.Reports
{
    // A region of interest of a tileset and its modal mineralogy; two numbers are kept for the whole measurement and the classified area.
    public class RegionOfInterest
    {
        private readonly ILazyLoader _lazyLoader;
        private List<ModalMinRoiRecord> _modalMinRecords;

        /// <summary>
        /// These codes name the whole measurement and the classified area instead of a numbered
        /// region.
        /// </summary>
        public static int EntireMeasurementRoiCode => -1;
        public static int ClassifiedRoiCode => -2;

        /// <summary>
        /// Only -1 and -2 get fixed names; any other number becomes "ROI n", so 3 gives "ROI 3".
        /// </summary>
        public static string BuildRoiName(int roiNumber)
        {
            if (roiNumber == EntireMeasurementRoiCode)
            {
                return "Entire measurement";
            }
            return roiNumber == ClassifiedRoiCode ? "Classified area" : $"ROI {roiNumber}";
        }

        /// <summary>
        /// Used by EF Core, which supplies the loader; the records field stays unset until
        /// ModalMinRecords is read.
        /// </summary>
        private RegionOfInterest(ILazyLoader lazyLoader)
        {
            _lazyLoader = lazyLoader;
        }

        /// <summary>
        /// A region built without a number stands for the entire measurement.
        /// </summary>
        public RegionOfInterest(Guid tileSetId, Rectangle rectangle)
            : this(tileSetId, EntireMeasurementRoiCode, rectangle)
        {
        }

        public RegionOfInterest(Guid tileSetId, int roiNumber, Rectangle rectangle)
        {
            Id = Guid.NewGuid();
            TileSetId = tileSetId;
            RoiNumber = roiNumber;
            Rectangle = rectangle;
            // Regions created in code start with an empty record list and no lazy loader.
            _modalMinRecords = new List<ModalMinRoiRecord>();
        }

        public Guid Id { get; private set; }
        public Guid TileSetId { get; private set; }
        public int RoiNumber { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// EF Core stores X, Y, Width and Height instead; the getter builds a new Rectangle on each
        /// read.
        /// </summary>
        [NotMapped]
        public Rectangle Rectangle
        {
            get => new Rectangle(X, Y, Width, Height);
            private set
            {
                X = value.X;
                Y = value.Y;
                Width = value.Width;
                Height = value.Height;
            }
        }

        public List<ModalMinRoiRecord> ModalMinRecords
        {
            // Passes the backing field by reference to the injected loader, so rows are fetched on
            // demand for entities EF Core materialised.
            get => _lazyLoader.Load(this, ref _modalMinRecords);
            private set => _modalMinRecords = value;
        }
    }

    public class ModalMinRoiRecord
    {
        private ModalMinRoiRecord()
        {
        }

        public ModalMinRoiRecord(Guid tileSetId, SolidSolutionCompositionalRangeId compositionalRangeId, RegionOfInterest regionOfInterest, double pixelArea)
        {
            Id = Guid.NewGuid();
            TileSetId = tileSetId;
            // Parts of the id that are null stay null here, so a record may have no solid solution
            // or range.
            SolidSolutionId = compositionalRangeId.SolidSolution?.Id;
            CompositionalRangeId = compositionalRangeId.CompositionalRange?.Id;
            RegionOfInterestId = regionOfInterest.Id;
            PixelArea = pixelArea;
        }

        public Guid Id { get; private set; }
        public Guid TileSetId { get; private set; }
        public Guid? SolidSolutionId { get; private set; }
        public Guid? CompositionalRangeId { get; private set; }
        public Guid RegionOfInterestId { get; private set; }
        public double PixelArea { get; private set; }
    }

    public interface IRegionOfInterestArea
    {
        int Id { get; }
        ISelectedArea SelectedArea { get; }
    }

    public interface ISelectedArea
    {
        Rectangle ImageArea { get; }
    }

    public class RegionOfInterestArea : IRegionOfInterestArea, ISelectedArea
    {
        public RegionOfInterestArea(int id, Rectangle imageArea)
        {
            Id = id;
            ImageArea = imageArea;
        }

        public int Id { get; }
        /// <summary>
        /// Returns the object itself, so one instance serves as both the region and its selected
        /// area.
        /// </summary>
        public ISelectedArea SelectedArea => this;
        public Rectangle ImageArea { get; }
    }
}
