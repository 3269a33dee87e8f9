/*
 * Serves as a base view model for a secondary screen whose back command asks the resolved
 * ISecondaryLayer to close it.
 */
using System.Windows.Input;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums.Layers;

namespace DrasaVo.ViewModels.Layers
{
    public class SecondaryScreenViewModel : FenlatecViewModel
    {
        public ICommand BackCommand { get; }
        public AnimationStartingPosition? AnimationStartingPosition { get; }

        public SecondaryScreenViewModel()
        {
            BackCommand = new Command(Close);
        }

        /// <summary>
        /// Chaining to this() ensures BackCommand exists. AnimationStartingPosition stays null when
        /// the parameterless constructor is used.
        /// </summary>
        public SecondaryScreenViewModel(AnimationStartingPosition animationStartingPosition) : this()
        {
            AnimationStartingPosition = animationStartingPosition;
        }

        protected virtual void Close()
        {
            // The returned dismissal task is not awaited, so the command does not wait for
            // dismissal.
            this.Resolve<ISecondaryLayer>().Close(this);
        }
    }
}
