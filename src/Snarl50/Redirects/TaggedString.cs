/*
 * Collects the distinct "{...}" tags found in a string, braces included, in order of first
 * appearance. URL uses the result to know which placeholders to replace.
 */
using System.Collections.Generic;

namespace Snarl50.Redirects
{
  class TaggedString
  {
    public List<string> Tags
    {
      get { return tags; }
    }

    private List<string> tags = new List<string>();

    public TaggedString(string content)
    {
      int start = 0;
      int end = 0;

      // Scanning resumes from the closing brace, e.g. "a/{title}/{text}/{title}" yields "{title}"
      // and "{text}". An opening brace without a later closing brace stops the scan.
      start = content.IndexOf( '{', end );
      while ( start >= 0 )
      {
        end = content.IndexOf( '}', start );
        // end is searched from start, so it is either -1 or at least start; "{a{b}" produces the
        // single tag "{a{b}".
        if ( end > 0 )
        {
          string s = content.Substring( start, end - start + 1 );
          if ( tags.IndexOf( s ) == -1 )
          {
            tags.Add( s );
          }

          start = content.IndexOf( '{', end );
        }
        else
        {
          break;
        }
      }
    }
  }
}
