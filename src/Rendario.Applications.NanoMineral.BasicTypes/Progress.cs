namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>Where a long job reports what it is doing and how far it is.</summary>
    public interface IProgressDisplay
    {
        void SetProgressState(IProgressState progressState);
        void UpdateProgress(double percentComplete);
    }

    /// <summary>What a long job is doing, as shown to the user.</summary>
    public interface IProgressState
    {
        string Description { get; }
    }

    public class GenerateCountRateProgressState : IProgressState
    {
        public string Description => "Generating the count-rate image";
    }
}
