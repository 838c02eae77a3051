/*
 * Holds one method that takes an index and always throws NotSupportedException.
 */
using System;

internal static class StateMixer
{
    internal static int ymi(int index)
    {
        throw new NotSupportedException();
    }
}
