/*
 * Turns a click into a call to the Clicked delegate, and when the object has a component named
 * Outline, puts it into the base button's private outline field.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VoyageRecorder
{
    // Go-point button used on the logbook board. GoPointerButton comes from the game, and the
    // outline field is looked up by reflection.
    internal sealed class BoardButton : GoPointerButton
    {
        internal Action Clicked;
        internal Func<Rect> Area;

        internal bool Hovered { set { overrideEnableOutline = value; } }

        static readonly FieldInfo OutlineField = AccessTools.Field(typeof(GoPointerButton), "outline");

        public override void Start()
        {
            Component outline = GetComponent("Outline");
            if (outline == null)
            {
                base.Start();   // native behaviour
                return;
            }
            // If an Outline exists, it is stored by reflection and base.Start is skipped. If the
            // field lookup found nothing, the null-conditional leaves the assignment undone.
            OutlineField?.SetValue(this, outline);
        }

        public override void OnActivate()
        {
            // A click does nothing while unclickable is set or Clicked is null.
            if (!unclickable)
            {
                Clicked?.Invoke();
            }
        }
    }
}
