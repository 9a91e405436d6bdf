/*
 * Ten property data kinds, numbered implicitly 0 to 9 in declared order.
 */
using System;

namespace roustabout.Groups.Model
{
    public enum PropertyTypes
    {
        Double,
        String,
        Binary,
        Guid,
        Bool,
        Date,
        Timestamp,
        Int,
        Long,
        Geo
    }
}
