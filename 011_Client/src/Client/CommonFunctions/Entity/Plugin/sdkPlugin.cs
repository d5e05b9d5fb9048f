/*
 * Declares a callback type that receives an Exception to show as an error message.
 */
using System;

namespace Tvsu.Sdk
{
    public delegate void showErrMsgDelegate(Exception e);
}
