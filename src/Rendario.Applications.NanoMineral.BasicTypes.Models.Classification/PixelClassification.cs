/*
 * Classification of one measured point; solid solution, range and confidence are nullable, so a
 * point may lack them.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models.Classification
{
    public class PixelClassification
    {
        public Guid Id { get; set; }
        public Guid MeasuredPointId { get; set; }
        public Guid? SolidSolutionId { get; set; }
        public Guid? CompositionalRangeId { get; set; }
        public double? AnalysisConfidence { get; set; }
    }
}
