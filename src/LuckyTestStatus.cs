/*
 * Tracks whether a lucky test is unchecked, passed or questioned.
 */
using UnityEngine;

namespace MineKnuckle;

internal enum LuckyTestStatus
{
    Unchecked,
    Passed,
    Questions
}
