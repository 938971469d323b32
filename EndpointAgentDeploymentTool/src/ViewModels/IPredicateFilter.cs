/*
 * Pairs a Predicate<object> filter with names of properties it uses.
 */
using System;
using System.Collections.Generic;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public interface IPredicateFilter
    {
        Predicate<object> Filter { get; }
        IEnumerable<string> FilterProperties { get; }
    }
}
