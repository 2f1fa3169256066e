/*
 * Runs supply then mark at most once, skipping continued games or repeat grants, and returns
 * whether it granted.
 */
using System;

namespace MineKnuckle {
internal static class StarterSupply {
    internal static bool Grant(bool continuing,bool alreadyGranted,Action supply,Action mark) {
        if(continuing||alreadyGranted)return false;
        supply();
        mark();
        return true;
    }
}}
