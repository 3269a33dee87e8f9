/*
 * Backs a modal overlay whose back command asks the resolved ISecondaryLayer to close this
 * instance, and stores an animation starting position when one is given.
 */
using System.Windows.Input;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums.Layers;

namespace DrasaVo.ViewModels.Layers
{
    public class ModalOverlayScreenViewModel : FenlatecViewModel
    {
        public ICommand BackCommand { get; }
        public AnimationStartingPosition? AnimationStartingPosition { get; }

        public ModalOverlayScreenViewModel()
        {
            this.BackCommand = new Command(Close);
        }

        /// <summary>
        /// Chains to the parameterless constructor first so that BackCommand is wired; without this
        /// constructor, AnimationStartingPosition stays null.
        /// </summary>
        public ModalOverlayScreenViewModel(AnimationStartingPosition animationStartingPosition)
            : this()
        {
            this.AnimationStartingPosition = animationStartingPosition;
        }

        protected virtual void Close()
        {
            Resolve<ISecondaryLayer>().Close(this);
        }
    }
}
