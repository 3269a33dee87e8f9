namespace DrasaVo.ViewModels.AutomaticTroubleshooting
{
    /// <summary>
    /// Tells why troubleshooting found no protocol that connects.
    /// </summary>
    public class FailureViewModel : FenlatecViewModel
    {
        public FailureViewModel(FailureType failureType)
        {
            FailureType = failureType;
        }

        public FailureType FailureType { get; }
    }
}
