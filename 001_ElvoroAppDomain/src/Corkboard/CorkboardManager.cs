/*
 * Holds one corkboard: the snippet and connection tracks, plus theme, custom colors and background
 * elements, which live outside the tracks. A command manager is built around the mutation events
 * and a quarantine. Removing a snippet first drops its connections, so no connection is left
 * pointing at a missing snippet. The two clone methods share CopyBoardStateTo for everything
 * outside the tracks.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Corkboard;

public sealed class CorkboardManager : ICloneable<CorkboardManager>
{
   private readonly IMutationEvents _mutationEvents;
   private SnippetColorTheme _activeTheme = SnippetColorTheme.Studio;

   public CorkboardManager( IdentityTrack<Snippet> snippets,
                            IdentityTrack<SnippetConnection> connections,
                            IMutationEvents mutationEvents,
                            ProjectQuarantine quarantine = null )
   {
      ArgumentNullException.ThrowIfNull( mutationEvents );
      _mutationEvents = mutationEvents;
      // With no quarantine given, a fresh one is made, so a manager built without one still has
      // its own.
      CommandManager = new CommandManager( mutationEvents, quarantine ?? new ProjectQuarantine() );
      Snippets = snippets;
      Connections = connections;

      // The board refuses snippet tracks that carry a position policy and throws
      // ArgumentException.
      if (Snippets.TrackPositionPolicy is not null) {
         throw new ArgumentException( "Move policy is not allowed for the corkboard." );
      }
   }

   /// <summary>
   ///   Empty board with fresh snippet and connection tracks.
   /// </summary>
   public CorkboardManager( IMutationEvents mutationEvents, ProjectQuarantine quarantine = null ) : this( TrackFactory.NewIdentityStack<Snippet>(),
                                                                                                        TrackFactory.NewIdentityStack<SnippetConnection>(),
                                                                                                        mutationEvents,
                                                                                                        quarantine )
   {
   }

   public Elvoro.AppDomain.Project.CommandManager CommandManager { get; }

   /// <summary>
   ///   The selected snippet color theme.
   /// </summary>
   public SnippetColorTheme ActiveTheme
   {
      get { return _activeTheme; }
      set { _activeTheme = value ?? throw new ArgumentNullException( nameof( value ) ); }
   }

   public IdentityTrack<Snippet> Snippets { get; }
   public IdentityTrack<SnippetConnection> Connections { get; }

   /// <summary>
   ///   The board's custom colors, in order of introduction.
   /// </summary>
   public List<ItemColor> CustomColors { get; } = new();

   /// <summary>
   ///   The corkboard's background elements — a plain list, not a track.
   /// </summary>
   public List<CorkboardBackgroundElement> BackgroundElements { get; } = new();

   public CorkboardManager CloneShallow()
   {
      // No quarantine is passed, so the clone's command manager gets a fresh one.
      var clone = new CorkboardManager( Snippets.CloneShallow(), Connections.CloneShallow(), _mutationEvents );
      return CopyBoardStateTo( clone );
   }

   public CorkboardManager CloneDeep()
   {
      // Snippets are copied, and each connection is recreated with its id between these copies,
      // so the clone holds no original snippet.
      var snippets = TrackFactory.NewIdentityStack( Snippets.Items.Select( snippet => snippet.CloneShallow() ).ToList() );
      // Each connection is rebuilt by looking up both endpoints by id in the new snippet track, so
      // it links the copies rather than the originals.
      var clone = new CorkboardManager( snippets,
                                        TrackFactory.NewIdentityStack( Connections.Items.Select( connection => new SnippetConnection( connection.Id, snippets.GetById( connection.From.Id.Value ), snippets.GetById( connection.To.Id.Value ) ) ).ToList() ),
                                        _mutationEvents );
      return CopyBoardStateTo( clone );
   }

   /// <summary>Copies the non-track board state (active theme, custom colors, background elements) onto a fresh clone.</summary>
   private CorkboardManager CopyBoardStateTo( CorkboardManager clone )
   {
      clone.ActiveTheme = ActiveTheme;
      clone.CustomColors.AddRange( CustomColors );
      // Background elements are cloned with their ids, so later edits on either board stay apart.
      clone.BackgroundElements.AddRange( BackgroundElements.Select( element => element.Clone() ) );
      return clone;
   }

   public CorkboardBackgroundElement FindBackgroundElement( Guid id )
   {
      // Returns null when no element has the id.
      return BackgroundElements.FirstOrDefault( element => element.Id == id );
   }

   public void AddBackgroundElement( CorkboardBackgroundElement element )
   {
      BackgroundElements.Add( element );
   }

   public void RemoveBackgroundElement( CorkboardBackgroundElement element )
   {
      // Does nothing if the element is not in the list.
      BackgroundElements.Remove( element );
   }

   public void Add( Snippet snippet )
   {
      Snippets.Add( snippet );
   }

   /// <summary>Removes a snippet and any connections attached to it — a connection needs both its snippets.</summary>
   public void Remove( Snippet snippet )
   {
      // ConnectionsTouching returns a separate list, so the track can be changed inside this loop.
      foreach (var connection in ConnectionsTouching( snippet )) {
         Connections.Remove( connection );
      }

      Snippets.Remove( snippet );
   }

   public void AddConnection( SnippetConnection connection )
   {
      Connections.Add( connection );
   }

   /// <summary>
   ///   Brings the snippets to the display front — a larger <see cref="Snippet.ZIndex"/> than
   ///   every snippet on the board.
   /// </summary>
   public void BringSnippetsToFront( IEnumerable<Snippet> snippets )
   {
      var all = GetAllSnippets();
      // An empty board starts at 1; otherwise numbering starts one above the current top. With a
      // maximum of 5 and two snippets passed, they get 6 and 7, in the order given.
      var next = all.Count == 0 ? 1L : all.Max( snippet => snippet.ZIndex ) + 1;
      foreach (var snippet in snippets) {
         snippet.ZIndex = next++;
      }
   }

   public void RemoveConnection( SnippetConnection connection )
   {
      Connections.Remove( connection );
   }

   public IReadOnlyList<Snippet> GetAllSnippets()
   {
      return Snippets.Items;
   }

   public IReadOnlyList<SnippetConnection> GetAllConnections()
   {
      return Connections.Items;
   }

   public bool AreConnected( Snippet a, Snippet b )
   {
      // Direction does not matter: a connection from b to a also counts.
      return Connections.Items.Any( c => Connects( c, a, b ) );
   }

   public List<SnippetConnection> ConnectionsTouching( Snippet snippet )
   {
      return Connections.Items.Where( c => c.From.Equals( snippet ) || c.To.Equals( snippet ) ).ToList();
   }

   private static bool Connects( SnippetConnection connection, Snippet a, Snippet b )
   {
      return (connection.From.Equals( a ) && connection.To.Equals( b )) || (connection.From.Equals( b ) && connection.To.Equals( a ));
   }
}
