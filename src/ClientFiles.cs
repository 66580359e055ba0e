/*
 * Two enums: how a client file gets replaced, and how it compares.
 */
namespace BravaTor
{
    enum FileKind { Patch, Download }
    enum FileState { Ok, Different, Missing }
}
