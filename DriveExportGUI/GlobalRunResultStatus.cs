namespace DriveExportGUI
{
    /// <summary>
    /// Overall outcome of a run: OK for exit code 0, WARNING for another exit code, ERROR when the
    /// job could not run to its end.
    /// </summary>
    enum GlobalRunResultStatus { OK, WARNING, ERROR }
}
