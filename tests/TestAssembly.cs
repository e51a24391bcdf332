// Test classes run one after another: under Mono, WinForms keeps one X11 connection and one list of
// message filters for the whole process, so forms made on parallel test threads see each other's
// messages (an edit box still being built gets PreFilterMessage) and corrupt the X11 heap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
