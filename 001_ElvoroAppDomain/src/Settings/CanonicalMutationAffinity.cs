using System;
using System.Diagnostics;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// Debug-only affinity contract shared by canonical hosts. Backend open/create binds the canonical mutation owner to
/// the current thread. A lightweight project may then stay thread-agile for local setup only until its first mutation,
/// observer, persistence, close, document, or event-pump boundary; higher backends keep the strict creation-thread
/// invariant. A host that briefly constructs on a remote thread and then finishes entry/hydration on the UI thread may
/// arm a one-shot handoff immediately after hydration. The next bind is then adopted by the existing authoritative owner
/// without allowing rebinding to depend on wall-clock timing.
/// </summary>
public static class CanonicalMutationAffinity
{
   /// <summary>
   /// Conditional means release builds drop both the call and the argument evaluation at every call
   /// site.
   /// </summary>
   [Conditional( "DEBUG" )]
   public static void BindCurrentThread( IMutationEvents mutationEvents )
   {
      ArgumentNullException.ThrowIfNull( mutationEvents );
      mutationEvents.BindCurrentThread();
   }

   [Conditional( "DEBUG" )]
   public static void AssertCurrentThread( IMutationEvents mutationEvents )
   {
      ArgumentNullException.ThrowIfNull( mutationEvents );
      mutationEvents.AssertCurrentThread();
   }
}

/// <summary>
/// The owner starts as whichever thread constructs this state.
/// </summary>
internal sealed class CanonicalMutationAffinityState
{
   private int _ownerThreadId = Environment.CurrentManagedThreadId;
   private bool _hasRebound;
   private bool _hydrationHandoffPending;
   private bool _isFrozen;

   internal void BindCurrentThread()
   {
      var currentThreadId = Environment.CurrentManagedThreadId;

      // A pending handoff adopts whatever thread binds next, even after freezing, and only once.
      if ( _hydrationHandoffPending )
      {
         _ownerThreadId = currentThreadId;
         _hasRebound = true;
         _hydrationHandoffPending = false;
         return;
      }

      // After any bind, a further bind is a no-op on the same thread and an error on another.
      if ( _hasRebound )
      {
         if ( currentThreadId == _ownerThreadId ) return;
         throw new InvalidOperationException(
            "Canonical mutation affinity can be rebound only on its existing owner thread." );
      }

      // Once an assertion has frozen the state, a first rebind is refused.
      if ( _isFrozen )
         throw new InvalidOperationException( "Canonical mutation affinity cannot be rebound after the project has entered use." );

      _ownerThreadId = currentThreadId;
      _hasRebound = true;
   }

   internal void CompleteHydrationForHandoff()
   {
      // A handoff must be armed before any bind; arming twice is an error.
      if ( _hasRebound )
         throw new InvalidOperationException( "Canonical mutation affinity cannot enter hydration handoff after it has been bound." );
      if ( _hydrationHandoffPending )
         throw new InvalidOperationException( "Canonical mutation hydration handoff is already pending." );

      _hydrationHandoffPending = true;
   }

   internal void AssertCurrentThread()
   {
      // Freezes even when the assertion is about to throw.
      _isFrozen = true;
      var currentThreadId = Environment.CurrentManagedThreadId;
      if ( currentThreadId == _ownerThreadId ) return;

      throw new InvalidOperationException(
         $"Canonical project mutation requires managed thread {_ownerThreadId}; current thread is {currentThreadId}." );
   }
}
