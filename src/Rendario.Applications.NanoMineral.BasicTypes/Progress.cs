/*
 * Progress reporting: a display receives a state, which is a described phase, and a percentage.
 * The fixed states are shared instances, and ProgressSubset maps a sub-task's 0 to 100 percent
 * onto a slice of a parent display's range.
 */
namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IProgressDisplay
    {
        void SetProgressState(IProgressState progressState);
        void UpdateProgress(double percentComplete);
    }

    public interface IProgressState
    {
        string Description { get; }
    }

    public class GenerateCountRateProgressState : IProgressState
    {
        public string Description => "Generating the count-rate image";
    }

    public static class ProgressStates
    {
        /// <summary>
        /// Each property returns the same object on every read, so these states can be compared by
        /// reference.
        /// </summary>
        public static IProgressState CalculateModalMineralogyProgressState { get; } = new ProgressState("Calculating modal mineralogy");
        public static IProgressState ReadyProgressState { get; } = new ProgressState("Ready");

        /// <summary>
        /// Private, so the only instances of this class are the ones ProgressStates creates.
        /// </summary>
        private class ProgressState : IProgressState
        {
            public ProgressState(string description)
            {
                Description = description;
            }

            public string Description { get; }
        }
    }

    public class ProgressSubset : IProgressDisplay
    {
        private readonly IProgressDisplay _progressDisplay;
        private readonly int _start;
        private readonly int _end;

        public ProgressSubset(IProgressDisplay progressDisplay, int start, int end)
        {
            _progressDisplay = progressDisplay;
            _start = start;
            _end = end;
        }

        public void SetProgressState(IProgressState progressState) => _progressDisplay?.SetProgressState(progressState);

        /// <summary>
        /// Example: with start 20 and end 60, a sub-task at 50 percent reports 20 + 40 * 50 / 100 =
        /// 40 to the parent. With a null parent both calls do nothing.
        /// </summary>
        public void UpdateProgress(double percentComplete) => _progressDisplay?.UpdateProgress(_start + (_end - _start) * percentComplete / 100);
    }
}
