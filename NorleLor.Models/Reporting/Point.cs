/*
 * Pairs a Guid id with an integer number of points.
 */
using System;

using NorleLor.Models.StandardModels;

namespace NorleLor.Models.Reporting
{
    public class Point
    {
        public Guid Id { get; set; }
        public int Points { get; set; }
    }
}
