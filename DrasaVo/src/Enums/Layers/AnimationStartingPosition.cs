/*
 * Defines the side a layer animation starts from: below, right or left.
 */
namespace DrasaVo.Enums.Layers
{
    public enum AnimationStartingPosition
    {
        Below,
        Right,
        Left
    }
}
