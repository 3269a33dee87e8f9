/*
 * Lists the kinds of support contact a support view can be opened for.
 */
namespace DrasaVo.ViewModels.Overflow.Support
{
    public enum ContactSupportViewType
    {
        Bug,
        Support,
        FeatureRequest
    }
}
