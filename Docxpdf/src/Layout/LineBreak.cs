/*
 * Holds the data types that line layout works with. A Fragment is one measured piece of a run,
 * with its font, size, width, vertical metrics and optional payload or link. An Atom groups
 * fragments into one unit whose width is summed once and then cached. A Line collects its atoms
 * and records what layout produced for them: placed fragments with x positions, leaders between
 * two x positions, marks, and the line's height, baseline and extents. TextContext supplies field
 * and note-number text, returning "1" unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Docxpdf.Model;
using Docxpdf.Layout;
using Docxpdf.Util;

namespace Docxpdf.Layout
{
	public sealed class Fragment
	{
		public string Kind = "text";
		public string Text;
		public string Font;
		public double Size;
		public RunProps Props;
		public double Width;
		public double Ascent;
		public double Descent;
		public double Shift;
		public double CharSpace;
		public object Payload;
		public string Link;
		public char Dir = 'N';

		public Fragment(string text, string font, double size, RunProps props,
			double width, double ascent, double descent, double shift = 0.0,
			double charSpace = 0.0, string kind = "text", object payload = null,
			string link = null, char dir = 'N')
		{
			Text = text; Font = font; Size = size; Props = props;
			Width = width; Ascent = ascent; Descent = descent;
			Shift = shift; CharSpace = charSpace; Kind = kind;
			Payload = payload; Link = link; Dir = dir;
		}

		/// <summary>
		/// MemberwiseClone makes a shallow copy, so the copy shares Props and Payload with the
		/// original; only value fields and the string references are copied independently.
		/// </summary>
		public Fragment Copy() => (Fragment)MemberwiseClone();
	}

	public sealed class Atom
	{
		public string Kind;
		public List<Fragment> Frags;
		public object Payload;
		public string Align = "left";
		/// <summary>
		/// A negative value means the width has not been computed yet.
		/// </summary>
		double _w = -1.0;

		public Atom(string kind, List<Fragment> frags = null, object payload = null, string align = "left")
		{
			Kind = kind;
			Frags = frags ?? new List<Fragment>();
			Payload = payload;
			Align = align;
		}

		public double Width
		{
			get
			{
				// The sum is taken on the first read and cached, so changes made to Frags after
				// that read do not change Width.
				if (_w < 0) _w = PyText.Sum(Frags.Select(f => f.Width));
				return _w;
			}
		}
	}

	public struct Placed
	{
		public Fragment Frag;
		public double X, Stretch;
		public Placed(Fragment frag, double x, double stretch) { Frag = frag; X = x; Stretch = stretch; }
	}

	public struct Leader
	{
		public double FromX, ToX;
		public Fragment Frag;
		public string Kind;
		public Leader(double fromX, double toX, Fragment frag, string kind)
		{ FromX = fromX; ToX = toX; Frag = frag; Kind = kind; }
	}

	public struct Mark
	{
		public double? X;
		public Atom Atom;
		public Mark(double? x, Atom atom) { X = x; Atom = atom; }
	}

	public struct TabInfo
	{
		public int Index;
		public double Before, Resume, Stop;
		public TabInfo(int index, double before, double resume, double stop)
		{ Index = index; Before = before; Resume = resume; Stop = stop; }
	}

	public sealed class Line
	{
		public List<Atom> Atoms;
		public List<Placed> Placed = new List<Placed>();
		public List<Leader> Leaders = new List<Leader>();
		public List<Mark> Marks = new List<Mark>();
		public bool First;
		public int Start;
		public bool EndsWithBreak;
		public string BreakKind;
		public double Height;
		public double Baseline;
		public double Ascent;
		public double Descent;

		public Line(List<Atom> atoms, bool first, int start, bool endsWithBreak = false, string breakKind = null)
		{ Atoms = atoms; First = first; Start = start; EndsWithBreak = endsWithBreak; BreakKind = breakKind; }
	}

	public class TextContext
	{
		/// <summary>
		/// Each default returns "1" whatever the arguments are; a subclass overrides these to give
		/// real field values and note numbers.
		/// </summary>
		public virtual string FieldText(string field, string fmt) => "1";
		public virtual string NoteNumber(NoteRef r) => "1";
		public virtual string NoteMark() => "1";
	}
}
