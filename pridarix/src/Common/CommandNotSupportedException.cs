/*
 * Defines an exception with a fixed message for commands that are not supported.
 */
using System;
namespace pridarix.Common;

public class CommandNotSupportedException() : NotSupportedException("Command not supported!");
