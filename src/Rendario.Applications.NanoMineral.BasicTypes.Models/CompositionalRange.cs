/*
 * EF Core entity for one compositional range with an optional recipe, a density and its
 * encompassing solid solution. That solution is read through an injected ILazyLoader. The public
 * parameterless constructor leaves the loader unset, and GetTypeSafeId returns Id.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    public class CompositionalRange
    {
        private readonly ILazyLoader _lazyLoader;
        private SolidSolution _encompassingSolidSolution;

        public CompositionalRange()
        {
        }

        private CompositionalRange(ILazyLoader lazyLoader)
        {
            _lazyLoader = lazyLoader;
        }

        public Guid Id { get; set; }
        public Guid? RecipeId { get; set; }
        public double Density { get; set; }
        public Guid EncompassingSolidSolutionId { get; set; }

        public SolidSolution EncompassingSolidSolution
        {
            get => _lazyLoader.Load(this, ref _encompassingSolidSolution);
            // The setter writes the field directly, bypassing the loader.
            set => _encompassingSolidSolution = value;
        }

        public Guid GetTypeSafeId => Id;
    }
}
