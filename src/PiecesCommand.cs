/*
 * Registers the DKPieces Rhino command, which passes the active document to Workflow.Pieces and
 * returns its result.
 */
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace TopNotch {
  [Guid("053f257b-d142-40a8-812c-c021e35dc520")]
  public sealed class PiecesCommand : Command {
    public override string EnglishName => "DKPieces";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      return Workflow.Pieces(doc);
    }
  }
}
