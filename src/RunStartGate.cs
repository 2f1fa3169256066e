/*
 * Holds back a run start until Resume is called, remembering which screen asked and the callback
 * that continues the start.
 */
using HarmonyLib;
using System;
using System.Reflection.Emit;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MineKnuckle
{
    internal sealed class RunStartGate
    {
        private object owner;
        private Action start;
        internal bool Waiting { get { return start!=null; } }
        internal bool Approved { get; private set; }
        /// <summary>
        /// Returns true while the caller should stop. For the same screen, a pending start keeps
        /// stopping it and an approved start lets it through. A continuing request or a different
        /// screen resets the gate first.
        /// </summary>
        internal bool Hold(object screen,bool continuing,Action resume)
        {
            if(continuing)
            {
                Cancel();
                return false;
            }
            if(owner==screen && (Waiting || Approved)) return !Approved;
            Cancel();
            owner=screen;
            start=resume ?? throw new ArgumentNullException("resume");
            return true;
        }
        internal bool Resume()
        {
            if(start==null) return false;
            Action action=start;
            start=null;
            // Approved is set and owner kept before invoking, so a Hold made again from inside the
            // action passes. On failure the gate is reset and the exception is rethrown.
            Approved=true;
            try { action(); return true; }
            catch { Cancel(); throw; }
        }
        internal void Cancel()
        {
            start=null;
            owner=null;
            Approved=false;
        }
    }

}
