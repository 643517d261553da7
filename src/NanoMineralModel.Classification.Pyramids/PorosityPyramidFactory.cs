/*
 * Resolves the porosity pyramid folder under a pyramid data folder once, at construction, through
 * PyramidDataPaths. It can remove that folder with everything in it, or hand out a
 * GrayScalePyramid built on it from the measurement size and a cache supplied by the caller.
 */
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    public class PorosityPyramidFactory
    {
        private readonly IFileSystem _fileSystem;
        private readonly string _path;
        private readonly Size _measurementSize;

        public PorosityPyramidFactory(IFileSystem fileSystem, string pyramidFolder, Size measurementSize)
        {
            _fileSystem = fileSystem;
            _path = new PyramidDataPaths(pyramidFolder).PathToPorosityPyramid();
            _measurementSize = measurementSize;
        }

        /// <summary>
        /// Does nothing when the folder is missing; otherwise the delete is recursive, so every
        /// tile beneath it is removed too.
        /// </summary>
        public void DeletePorosityPyramid()
        {
            if (_fileSystem.DirectoryExists(_path))
            {
                _fileSystem.DeleteDirectory(_path, true);
            }
        }

        /// <summary>
        /// Each call builds a new pyramid object; the cache is passed per call rather than stored
        /// in the factory.
        /// </summary>
        public GrayScalePyramid GetPyramid(PyramidImageCache pyramidImageCache)
        {
            return new GrayScalePyramid(_path, _measurementSize, pyramidImageCache);
        }
    }
}
