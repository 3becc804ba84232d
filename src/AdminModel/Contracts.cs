/*
 * Defines data contracts for the server's messages: sync blocks that carry committed changes with
 * their old values, the arguments and paged result for fetching them, server-side job definitions
 * with the arguments that send them to a slot, and plain classes for class, link and attribute
 * statistics. ModlrLogicNoUI turns each viewmodel of a model that has a job into a
 * ServerSideJobDefinition, and UpdateServerSideJobsArgs carries such an array together with an app
 * slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Eco.DataRepresentation;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A committed change carried as two datablocks, the new values in Changes and the prior ones
    /// in OldValues.
    /// </summary>
    [DataContract]
    public class CommitBlockSerielizable
    {
        [DataMember] public Datablock Changes { get; set; }
        [DataMember] public Datablock OldValues { get; set; }
    }

    /// <summary>
    /// One block of the sync stream, stamped with its time, model id and version id.
    /// </summary>
    [DataContract]
    public class MDrivenSyncBlock
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string ModelId { get; set; }
        [DataMember] public int VersionId { get; set; }
        [DataMember] public CommitBlockSerielizable CommitBlock { get; set; }
    }

    [DataContract]
    public class MDrivenSyncBlockArgs
    {
        [DataMember] public string Appslot { get; set; }
        [DataMember] public int CursorVersionId { get; set; }
    }

    /// <summary>
    /// ThereAreMoreBlocks tells the caller that Blocks did not hold every remaining block.
    /// </summary>
    [DataContract]
    public class MDrivenSyncBlockResult
    {
        [DataMember] public MDrivenSyncBlock[] Blocks { get; set; }
        [DataMember] public bool ThereAreMoreBlocks { get; set; }
    }

    /// <summary>A server-side job as a model defines it for one of its viewmodels.</summary>
    [DataContract]
    public class ServerSideJobDefinition
    {
        public class Jobtype
        {
            public enum Task { Periodic, Cached }
        }

        [DataMember] public string ViewModelName { get; set; }
        [DataMember] public string SelectOcl { get; set; }
        [DataMember] public int? Interval { get; set; }
        [DataMember] public int? MaxItemsPerBatch { get; set; }
        [DataMember] public string PreEAL { get; set; }
        [DataMember] public string Variables { get; set; }
        [DataMember] public bool? Blocking { get; set; }
        [DataMember] public bool? CachedAndAutoUpdated { get; set; }
    }

    public class StatsMultilink
    {
        public string Name { get; set; }
        public string TargetClass { get; set; }
        public int Max { get; set; }
        public int Min { get; set; }
        public int Avg { get; set; }
    }

    public class StatsSinglelink
    {
        public string Name { get; set; }
        public string TargetClass { get; set; }
        public int Assigned { get; set; }
        public int Unassigned { get; set; }
    }

    public class AttributeExampleValue
    {
        public object Value { get; set; }
        public int Count { get; set; }
    }

    public class AttributeExampleDataLength
    {
        public int Value { get; set; }
        public int Count { get; set; }
    }

    public class StatsAttribute
    {
        public string Name { get; set; }
        public object MaxValue { get; set; }
        public object MinValue { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, unless a setter replaces them.
        /// </summary>
        public List<AttributeExampleValue> AttributeExampleValues { get; set; } = new List<AttributeExampleValue>();
        public List<AttributeExampleDataLength> AttributeExampleDataLengths { get; set; } = new List<AttributeExampleDataLength>();
    }

    /// <summary>
    /// Statistics for one class: its instance count, figures per link and one chosen attribute.
    /// </summary>
    public class StatsVM
    {
        public string ClassName { get; set; }
        public int Count { get; set; }
        public List<StatsMultilink> Multilinks { get; set; } = new List<StatsMultilink>();
        public List<StatsSinglelink> Singlelinks { get; set; } = new List<StatsSinglelink>();
        public StatsAttribute TheAttribute { get; set; }
    }
}

namespace MDriven.WebApi.Client
{
    [DataContract]
    public class UpdateServerSideJobsArgs
    {
        [DataMember] public string AppSlot { get; set; }
        [DataMember] public AppCompleteGeneric.ServerSideJobDefinition[] Jobs { get; set; }
    }
}

namespace Eco.Modlr.ModelEditor.NoUI
{
    /// <summary>Reads the server-side job settings of a model's viewmodels.</summary>
    public static class ModlrLogicNoUI
    {
        /// <summary>
        /// Only viewmodels whose Job is set are included, in the model's order. Job.Ocl maps to
        /// SelectOcl and Job.MaxAnswers to MaxItemsPerBatch, and the other settings are copied by
        /// name. A model without jobs gives an empty array.
        /// </summary>
        public static AppCompleteGeneric.ServerSideJobDefinition[] CreateListOfServerSideJobDefinition(ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams model)
            => model.ViewModels.Where(v => v.Job != null).Select(v => new AppCompleteGeneric.ServerSideJobDefinition
            {
                ViewModelName = v.Name,
                SelectOcl = v.Job.Ocl,
                Interval = v.Job.Interval,
                MaxItemsPerBatch = v.Job.MaxAnswers,
                PreEAL = v.Job.PreEal,
                Variables = v.Job.Variables,
                Blocking = v.Job.Blocking,
                CachedAndAutoUpdated = v.Job.CachedAndAutoUpdated,
            }).ToArray();
    }
}
