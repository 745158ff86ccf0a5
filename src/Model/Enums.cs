/*
 * Model enums stored as integers; FlagTypes bits combine, so Audio | Video is 3.
 */
using System;

namespace MediaManager.Model
{
    [Flags]
    public enum FlagTypes
    {
        Audio = 1,
        Video = 2,
    }

    public enum MediaTypes
    {
    }

    public enum EConversionResults
    {
    }

    public enum EMovieNameQualityType
    {
    }
}
