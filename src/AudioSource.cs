/*
 * Audio source choices: system, microphone or both, numbered 0 to 2.
 */
namespace Jalvavel.Subtitle;

public enum AudioSource
{
    System = 0,
    Microphone = 1,
    Both = 2
}
