/*
 * Marker attribute, allowed on every target kind, with no members or behavior.
 */
using System;

[AttributeUsage(AttributeTargets.All)]
class CoverageExcludeAttribute : Attribute { }
