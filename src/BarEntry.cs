/*
 * Pairs an item card with a target and an owned count, exposing how many are still missing.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2BuildAssistant;

internal sealed class BarEntry
{
    public ItemCard Card;
    public int Target;
    public int Owned;
    /// <summary>
    /// Floored at zero: target 3 with 5 owned gives 0, not -2.
    /// </summary>
    public int Remaining => Math.Max(0, Target - Owned);
}
