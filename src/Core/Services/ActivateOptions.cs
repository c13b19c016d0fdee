/*
 * Internal enum whose only member, None, has value zero.
 */
namespace ScreenShh.Core.Services;

internal enum ActivateOptions
{
    None = 0x00000000,
}
