/*
 * Stores one named string setting as a row keyed by UniqueId.
 */
using System;

namespace Evvovik.LoggingForwarderService.Sql
{
    public class Setting
    {
        public Guid UniqueId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
