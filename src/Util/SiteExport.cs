/*
 * Chooses what a site export includes; each member is a distinct bit, so options combine with
 * bitwise OR and are tested by mask.
 */
using System;

namespace EPiServer.Integration.Util
{
    [Flags]
    internal enum SiteExport
    {
        ExportContentTypes = 0x1,
        ExportFrames = 0x2,
        ExportTabDefinitions = 0x4,
        ExportDynamicPropertyDefinitions = 0x8,
        ExportCategories = 0x10,
        ExportPages = 0x20,
        ExportContentTypeDependencies = 0x40,
        ExportVisitorGroups = 0x80,
        ExportPropertySettings = 0x100
    }
}
