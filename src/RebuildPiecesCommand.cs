/*
 * Registers the DKRebuild Rhino command, whose run step passes the active document to
 * Workflow.RebuildPieces and returns that call's result unchanged.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace TopNotch
{
    [Guid("d6608f71-9e94-4765-b032-275d3bf80359")]
    public sealed class RebuildPiecesCommand : Command
    {
        public override string EnglishName { get { return "DKRebuild"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Workflow.RebuildPieces(doc); }
    }
}
