using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core;

/// <summary>
/// Groups the extracted elements into the runs they belong to, so that one row
/// is written per run rather than one per fragment.
/// </summary>
internal static class ServiceRuns
{
    /// <summary>
    /// Walks connectors outward from every Fabrication Part in the scan and
    /// groups the parts into connected networks, then attaches inline
    /// instances to the run of a seed they join.
    ///
    /// The returned map takes an element id to a run key. Elements that belong
    /// to no run are absent from the map; callers treat that as "own run".
    ///
    /// Two rules hold:
    ///
    /// - A Fabrication Part with no neighbour forms a run of one.
    /// - Only Fabrication Parts in the scan link one part to another; a
    ///   connected node that is not itself a scanned part does not join the
    ///   parts on either side of it.
    /// </summary>
    public static IReadOnlyDictionary<long, string> Identify(
        IReadOnlyList<Element> elements)
    {
        var runs = new Dictionary<long, string>();

        // An empty scan yields an empty map; callers then treat every element as its own run.
        if (elements.Count == 0)
        {
            return runs;
        }

        var parts = new Dictionary<long, FabricationPart>();
        foreach (var element in elements)
        {
            if (element is FabricationPart part)
            {
                // Keyed by id value, so a part listed twice in the input is held once.
                parts[element.Id.Value] = part;
            }
        }

        if (parts.Count > 0)
        {
            // Fabrication runs are set first so the attach step can reuse their keys and skip
            // parts already placed.
            WalkFabricationParts(parts, runs);
        }

        // Runs even when there are no parts, since native pipes, ducts and similar can still act
        // as seeds for accessories.
        AttachInlineAccessories(elements, runs);

        return runs;
    }

    /// <summary>Walks connectors across Fabrication Parts into runs.</summary>
    private static void WalkFabricationParts(
        Dictionary<long, FabricationPart> parts,
        Dictionary<long, string> runs)
    {
        var component = new List<long>();
        var queue = new Queue<long>();

        foreach (var seed in parts)
        {
            // A part already reached from an earlier seed belongs to that run and is not walked
            // again.
            if (runs.ContainsKey(seed.Key))
            {
                continue;
            }

            component.Clear();
            queue.Clear();
            queue.Enqueue(seed.Key);
            // The empty string marks a part as reached before its key is known, so it is never
            // queued twice; every reached part is given its real key once the walk ends.
            runs[seed.Key] = string.Empty;

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Add(current);

                // Only parts in the scan are returned, so the walk never crosses a node outside
                // the scan.
                foreach (var next in Neighbours(parts[current], parts))
                {
                    if (!runs.ContainsKey(next))
                    {
                        runs[next] = string.Empty;
                        queue.Enqueue(next);
                    }
                }
            }

            // The lowest id becomes the run key.
            long lowest = component[0];
            for (int i = 1; i < component.Count; i++)
            {
                lowest = Math.Min(lowest, component[i]);
            }

            // The key depends only on which parts make up the run, not on the order they were
            // walked. For parts 512, 204 and 388 the key is "run|204".
            string key = "run|" + lowest.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            foreach (var id in component)
            {
                runs[id] = key;
            }
        }
    }

    /// <summary>
    /// Puts inline instances into the run they sit in.
    ///
    /// Each family instance that is not a seed and has no run yet is joined
    /// into the run of the smallest seed its connectors touch. An instance that
    /// touches no seed is left out of the map and so heads its own run.
    /// </summary>
    private static void AttachInlineAccessories(
        IReadOnlyList<Element> elements,
        Dictionary<long, string> runs)
    {
        var byId = new Dictionary<long, Element>();
        foreach (var element in elements)
        {
            byId[element.Id.Value] = element;
        }

        foreach (var element in elements)
        {
            // Only family instances can be accessories; other element kinds stay out of the map
            // unless the walk placed them.
            if (element is not FamilyInstance instance)
            {
                continue;
            }

            if (IsSeed(element))
            {
                continue;
            }

            long id = element.Id.Value;
            // An instance already given a key keeps it.
            if (runs.ContainsKey(id))
            {
                continue;
            }

            long? seed = SmallestSeedItJoins(instance, byId, id);
            if (seed == null)
            {
                continue;
            }

            // A non-part seed, such as a native pipe, is not in the map yet, so it is given a key
            // of its own and later accessories touching it share that key.
            if (!runs.TryGetValue(seed.Value, out var key) || key.Length == 0)
            {
                // A seed outside any fabrication run has no key yet; it gets
                // one named after its own id.
                key = "run|" + seed.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                runs[seed.Value] = key;
            }

            runs[id] = key;
        }
    }

    /// <summary>
    /// True for the elements that make up runs in their own right: Fabrication
    /// Parts and native pipes, ducts, cable trays and conduits. These are
    /// skipped for accessory treatment.
    /// </summary>
    private static bool IsSeed(Element element)
    {
        return element is FabricationPart
            || element is Autodesk.Revit.DB.Plumbing.Pipe
            || element is Autodesk.Revit.DB.Plumbing.FlexPipe
            || element is Autodesk.Revit.DB.Mechanical.Duct
            || element is Autodesk.Revit.DB.Mechanical.FlexDuct
            || element is Autodesk.Revit.DB.Electrical.CableTray
            || element is Autodesk.Revit.DB.Electrical.Conduit;
    }

    /// <summary>
    /// The smallest seed that the instance's connectors join, or null when
    /// there is none.
    ///
    /// "Joins" means a connector of the instance is connected to a connector on
    /// a collected seed. An accessory whose connectors face open space returns
    /// null.
    /// </summary>
    private static long? SmallestSeedItJoins(
        FamilyInstance instance,
        IReadOnlyDictionary<long, Element> collected,
        long self)
    {
        ConnectorSet? connectors;
        try
        {
            // Instances without an MEP model or connector manager yield null here and are left out
            // of the map.
            connectors = instance.MEPModel?.ConnectorManager?.Connectors;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }

        if (connectors == null)
        {
            return null;
        }

        long? smallest = null;

        foreach (var raw in connectors)
        {
            if (raw is not Connector connector)
            {
                continue;
            }

            try
            {
                if (!connector.IsConnected || connector.AllRefs == null)
                {
                    continue;
                }

                foreach (var r in connector.AllRefs)
                {
                    if (r is not Connector other)
                    {
                        continue;
                    }

                    var owner = other.Owner;
                    if (owner == null)
                    {
                        continue;
                    }

                    long id = owner.Id.Value;
                    // Skips references back to the instance itself, so it is never its own seed.
                    if (id == self)
                    {
                        continue;
                    }

                    // Owners outside the scan are ignored, so only collected seeds can decide the
                    // run.
                    if (!collected.TryGetValue(id, out var element))
                    {
                        continue;
                    }

                    if (!IsSeed(element))
                    {
                        // A fitting, an accessory or a terminator is not a
                        // reason to call two instances the same run.
                        continue;
                    }

                    // Several seeds can touch one instance; the smallest id wins, so the choice
                    // does not depend on connector order.
                    if (smallest == null || id < smallest.Value)
                    {
                        smallest = id;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // The API rejected a read on this connector. Skip it; the
                // others still decide.
            }
        }

        return smallest;
    }

    /// <summary>
    /// The Fabrication Parts a part's connectors join directly.
    ///
    /// An API failure on a single element must not stop the run being walked,
    /// so such failures are swallowed.
    /// </summary>
    private static IEnumerable<long> Neighbours(
        FabricationPart part,
        IReadOnlyDictionary<long, FabricationPart> parts)
    {
        ConnectorSet? connectors;
        try
        {
            connectors = part.ConnectorManager?.Connectors;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // A failed connector read gives the part no neighbours, so it ends as a run of one
            // unless another part reaches it.
            yield break;
        }

        if (connectors == null)
        {
            yield break;
        }

        foreach (var raw in connectors)
        {
            if (raw is not Connector connector)
            {
                continue;
            }

            // A neighbour can be returned more than once; the walk drops repeats by checking the
            // map.
            foreach (var neighbour in Across(connector, parts))
            {
                yield return neighbour;
            }
        }
    }

    /// <summary>
    /// The Fabrication Parts that this connector touches.
    /// </summary>
    private static List<long> Across(
        Connector connector,
        IReadOnlyDictionary<long, FabricationPart> parts)
    {
        var output = new List<long>();

        try
        {
            if (!connector.IsConnected)
            {
                return output;
            }

            var refs = connector.AllRefs;
            if (refs == null)
            {
                return output;
            }

            foreach (var raw in refs)
            {
                if (raw is not Connector other)
                {
                    continue;
                }

                var owner = other.Owner;
                if (owner == null)
                {
                    continue;
                }

                long id = owner.Id.Value;
                // Only ids in the parts map are returned, which keeps the rule that only scanned
                // parts link runs.
                if (parts.ContainsKey(id))
                {
                    output.Add(id);
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // See note in Neighbours.
        }

        return output;
    }
}
