/*
 * Exception carrying only a message, signalling an abort.
 */
using System;

namespace Atlas.PalEngine
{
   public class PalAbortException : Exception
   {
      public PalAbortException(string message)
         : base(message)
      {
      }
   }
}
