/*
 * Accepts whole numbers from 0 up to the given limit and clamps any other value into that range.
 */
using System;
using BepInEx.Configuration;

public sealed partial class ShopRefresh {
    private sealed class IntegerInput(int limit) : AcceptableValueBase(typeof(int)) {
        public override object Clamp(object value) => Math.Clamp((int)value, 0, limit);
        public override bool IsValid(object value) => value is int v && v >= 0 && v <= limit;
        public override string ToDescriptionString() => $"# Acceptable value range: From 0 to {limit}";
    }
}
