/*
 * Bit flags marking which moderation actions a file currently allows.
 */
using System;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.WPEditor.Helpers
{
    [Flags]
    enum FileModerationActions { None = 0, CheckOut = 0x1, CheckIn = 0x2, DiscardCheckOut = 0x4, Publish = 0x8 }
}
