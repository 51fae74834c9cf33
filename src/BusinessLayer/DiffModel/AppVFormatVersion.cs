/*
 * The App-V package format versions a capture can target.
 */
namespace BusinessLayer.DiffModel
{
    public enum AppVFormatVersion
    {
        AppV50,
        AppV51
    }
}
