/*
 * Runs a small text adventure through the console-argument interface. An empty argument list
 * starts a session on a cleared screen, and each later call treats argv[0] as one command. Nine
 * locations are built in the constructor and linked by exit arrays of location Ids; a move looks
 * up the target by Id and describes it. All output goes through a static console writer that is
 * captured when a session starts and is also used by the nested Location class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Snarl50.Extensions
{
  public class Nightmare : Extension
  {
    private const string VERSION_INFO = "NIGHTMARE 6. Copyright (c) 1988-2016 Example Works.  Version 1.0.  All Rights Reserved.";

    /// <summary>
    /// Static, so it is shared by every instance and by Location. It stays null until an empty-argv
    /// call, and until then _print writes nothing.
    /// </summary>
    private static StdOut console;

    /// <summary>
    /// Outputs data
    /// </summary>
    private static void _print(string str = "")
    {
      if (console != null)
      {
        // Each call starts a new line before its text, so _print() with no argument emits a blank
        // line.
        console.Print("\r\n" + str);
      }
    }

    /// <summary>
    /// Locations are found by Id with List.Find, which returns the first match, so a duplicate Id
    /// would hide the later location.
    /// </summary>
    private List<Location> _locations = new List<Location>();
    private Location _currentLocation;
    private int _score;

    public Nightmare()
    {
      // Exit arrays follow Direction's order (N, S, E, W, NE, SE, SW, NW, Up, Down). A value of 0
      // means no exit, and any other value is the destination Id. For example, Dank Wood's index 0
      // holds 2, so going north leads to North Wood.
      _addLocation(new Location(1, "Clearing", ".", new int[] { 0, 4, 2, 0, 0, 5, 0, 0, 0, 0 }));
      _addLocation(new Location(2, "North Wood", ".", new int[] { 0, 5, 3, 1, 0, 6, 4, 0, 0, 0 }));
      _addLocation(new Location(3, "Tree", ".", new int[] { 0, 6, 0, 2, 0, 0, 5, 0, 0, 0 }));
      _addLocation(new Location(4, "West Wood", ".", new int[] { 1, 7, 5, 0, 2, 8, 0, 0, 0, 0 }));
      _addLocation(new Location(5, "Dank Wood", "This part of the wood is particularly gloomy, although the stream that runs from the North to the South at least breaks the monotony of the endless trees.\r\nThe wood stretches out as far as the eye can see in all directions.", new int[] { 2, 8, 6, 4, 3, 9, 7, 1, 0, 0 }));
      _addLocation(new Location(6, "East Wood", ".", new int[] { 3, 9, 0, 5, 0, 0, 8, 2, 0, 0 }));
      _addLocation(new Location(7, "Dark Pool", ".", new int[] { 4, 0, 8, 0, 5, 0, 0, 0, 0, 0 }));
      _addLocation(new Location(8, "South Wood", ".", new int[] { 5, 0, 9, 7, 6, 0, 0, 4, 0, 0 }));
      _addLocation(new Location(9, ".", ".", new int[] { 6, 0, 0, 8, 0, 0, 0, 5, 0, 0 }));
      _currentLocation = _locations.Find(r => r.Id == 5);
    }

    /// <summary>
    /// Called in response to a process being launched with a qualifying command line argument
    /// </summary>
    /// <param name="argv">An array of strings consisting of the currently defined argv fields starting with argv[0]</param>
    /// <param name="stdOut">An StdOut object you can use to write the commandline response</param>
    /// <remarks>
    /// argv may be empty.
    /// </remarks>
    public override void ArgsReceived(string[] argv, StdOut stdOut)
    {
      if(argv.Length == 0)
      {
        stdOut.Cls();
        stdOut.SetColours(Color.Black, Color.WhiteSmoke);
        console = stdOut;
        // Each new session goes back to location 5, but the score and the visit counts of each
        // location are kept.
        _currentLocation = _locations.Find(r => r.Id == 5);
        _print();
        _print();
        _print(VERSION_INFO);
        _print();
        _print();
        _currentLocation.Look();
      }
      else
      {
        // Only argv[0] is read, and case is ignored. A word that matches no case prints nothing
        // but the prompt.
        switch(argv[0].ToLower())
        {
          case "n":
          case "north":
            _move(Direction.North);
            break;
          
          case "s":
          case "south":
            _move(Direction.South);
            break;
          
          case "e":
          case "east":
            _move(Direction.East);
            break;

          case "w":
          case "west":
            _move(Direction.West);
            break;

          case "ne":
          case "northeast":
            _move(Direction.NorthEast);
            break;

          case "se":
          case "southeast":
            _move(Direction.SouthEast);
            break;

          case "sw":
          case "southwest":
            _move(Direction.SouthWest);
            break;

          case "nw":
          case "northwest":
            _move(Direction.NorthWest);
            break;

          case "l":
          case "look":
            // Resetting the count first makes Look print the full description again, not just the
            // title.
            _currentLocation.ResetVisitCount();
            _currentLocation.Look();
            break;

          case "version":
            _print(VERSION_INFO);
            break;

          case "score":
            _print($"You have {_score} points out of a total of 101.");
            break;
        }
      }
      // The prompt is written straight to stdOut, so it appears even if console was never set.
      stdOut.Print("\r\n>");
    }

    private void _addToScore(int score)
    {
      _score += score;
    }

    private void _move(Direction direction)
    {
      if(_currentLocation.HasExit(direction))
      {
        // The predicate reads _currentLocation before the assignment, so it matches against the
        // old location's exit Id. Every non-zero exit must name an added Id, or _currentLocation
        // becomes null.
        _currentLocation = _locations.Find(r => r.Id == _currentLocation.GetExit(direction));
        _currentLocation.Look();
      }
      else
      {
        _print("You can't go that way.");
      }
    }

    private void _addLocation(Location location)
    {
      _locations.Add(location);
    }

    /// <summary>
    /// Member order is the index into each exit array, so reordering the members remaps every exit.
    /// </summary>
    private enum Direction
    {
      North,
      South,
      East,
      West,
      NorthEast,
      SouthEast,
      SouthWest,
      NorthWest,
      Up,
      Down
    }

    private class Location
    {
      public int Id { get { return _id; } }
      private int _id;
      public string Title { get { return _title; } }
      private string _title = "";
      public string Description { get { return _description; } }
      private string _description = "";
      private int[] _exits;
      /// <summary>
      /// Constructor
      /// </summary>
      public Location(int id, string title, string description, int[] exits)
      {
        _id = id;
        _title = title;
        _description = description;
        _exits = exits;
      }

      public bool HasExit(Direction exit)
      {
        return _exits[(int)exit] != 0;
      }

      public int GetExit(Direction exit)
      {
        return _exits[(int)exit];
      }

      private int _visitCount;

      public void ResetVisitCount()
      {
        _visitCount = 0;
      }

      public void Look()
      {
        _print(_title);
        // Only the first Look since creation or since ResetVisitCount prints the description;
        // later calls print just the title.
        if (_visitCount == 0)
        {
          _print(_description);
        }
        _visitCount++;
      }
    }
  }
}
