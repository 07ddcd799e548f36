/*
 * Four byte-backed screen states, from dark to broken.
 */
namespace SydeRio.Broadcast;

internal enum ScreenState : byte
{
    Dark,
    Static,
    Picture,
    Broken,
}
