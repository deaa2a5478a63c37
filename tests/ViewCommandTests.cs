/*
 * Tests of vi-style commands in a hosted view. Each test starts a buffer, feeds a key string
 * through Keys, and checks Text, Caret, the host's status line, the commands the host ran, and the
 * view's taggers and classifier. Caret reads as "line,column", both counted from zero. All,
 * SelectionTags and SearchTags query a tagger over the whole snapshot and turn each tag into its
 * text, or its offset and text, so that expected arrays compare directly.
 */
using System.Linq;
using Microsoft.VisualStudio.Text;
using garvetia;
using VSHub;
using Xunit;

namespace Tests
{
	// Visual mode, search, marks, folds, windows, scrolling and the ex command line
	public sealed class ViewCommandTests : HostTest
	{
		private NormalizedSnapshotSpanCollection All
		{
			// One span covers the whole current snapshot, and it is rebuilt on each read so it
			// follows edits.
			get { return new NormalizedSnapshotSpanCollection(new SnapshotSpan(m_qView.TextSnapshot, 0, m_qView.TextSnapshot.Length)); }
		}

		private string[] SelectionTags
		{
			get { return m_qView.m_qSelectionTagger.GetTags(All).Select(t => t.Span.GetText()).ToArray(); }
		}

		private string[] SearchTags
		{
			// Offsets are absolute in the buffer: in "foo x\nbar foo\nfoo\n", the matches start at
			// 0, 10 and 14.
			get { return m_qView.m_qHLSearchTagger.GetTags(All).Select(t => t.Span.Start.Position + ":" + t.Span.GetText()).ToArray(); }
		}

		/// <summary>
		/// For example, "l&lt;C-v&gt;jld" on "abcd\nefgh\n" makes a block over columns 1 and 2 of
		/// both lines and deletes "bc" and "fg", leaving "ad\neh\n".
		/// </summary>
		[Theory]
		[InlineData("a\nb\nc\n", "Vjd", "c\n")]
		[InlineData("abcd\nefgh\n", "l<C-v>jld", "ad\neh\n")]
		[InlineData("abc def\n", "vey$p", "abc defabc\n")]
		[InlineData("abcd\n", "lvlc<Esc>", "ad\n")]
		[InlineData("ab\ncd\n", "vj~", "AB\nCd\n")]
		[InlineData("a\nb\n", "Vj>", "    a\n    b\n")]
		[InlineData("a\nb\nc\n", "VjJ", "a b\nc\n")]
		[InlineData("abc\n", "vlrx", "xxc\n")]
		[InlineData("ab\ncd\n", "l<C-v>jcX<Esc>", "aX\ncX\n")]
		[InlineData("one two\nx\n", "wyiwjviwp", "one two\ntwo\n")]
		public void OperatorsActOnTheVisualSelection(string strText, string strKeys, string strResult)
		{
			Start(strText);
			Keys(strKeys);
			Assert.Equal(strResult, Text);
			// The operator ends visual mode, so no selection tags may remain.
			Assert.Empty(m_qView.m_qSelectionTagger.GetTags(All));
		}

		[Fact]
		public void VisualSelectionIsHighlightedAndReselectedWithGv()
		{
			Start("abc def\nghi\n");
			Keys("lvl");
			Assert.Equal("-- VISUAL --", m_qHost.StatusText);
			Assert.Equal(new[] { "bc" }, SelectionTags);
			// o swaps the selection's ends, so Esc leaves the caret at the start, column 1.
			Keys("o<Esc>");
			Assert.Empty(SelectionTags);
			Assert.Equal("0,1", Caret);
			Keys("jgvd");
			Assert.Equal("a def\nghi\n", Text);
			Keys("Vj");
			Assert.Equal(new[] { "a def\nghi" }, SelectionTags);
		}

		[Fact]
		public void BlockSelectionKeepsItsScreenColumnsOnLinesWithTabs()
		{
			// The tab puts b on the same screen column as g, so the block takes g even though
			// their character offsets differ (2 and 4).
			Start("x\tb\n1234ghi\n");
			Keys("fb<C-v>j");
			Assert.Equal(new[] { "b", "g" }, SelectionTags);
		}

		[Fact]
		public void SelectionReachesTheEditorsSelectionOrTheClassifierAsThePreferencesSay()
		{
			Start("abc\ndef\n");
			// With this preference on, the visual range is shown as the editor's own selection.
			// With it off and text markers off, the range goes to the classifier instead.
			VSActions.PackageCommands.SetPreference(Preference.UseVSSelection, true);
			Keys("lvj");
			Assert.Equal("bc\nde", m_qView.SelectionSpan.GetText());
			Keys("<Esc>");
			Assert.True(m_qView.SelectionSpan.IsEmpty);
			VSActions.PackageCommands.SetPreference(Preference.UseVSSelection, false);
			VSActions.PackageCommands.SetPreference(Preference.TextMarkers, false);
			Keys("v");
			Assert.Contains(m_qView.m_qClassifier.GetClassificationSpans(All[0]), c => c.Span.GetText() == "e");
		}

		[Fact]
		public void SelectionMadeOutsideTheCoreBecomesTheVisualRange()
		{
			Start("abc def\n");
			// A selection of "def" made outside the core becomes the visual range, so d removes
			// it.
			m_qView.SetSelection(0, 4, 0, 7);
			Keys("d");
			Assert.Equal("abc \n", Text);
		}

		[Fact]
		public void SearchMovesToTheNextMatchAndHighlightsEveryMatch()
		{
			Start("foo x\nbar foo\nfoo\n");
			Keys("/foo<CR>");
			Assert.Equal("1,4", Caret);
			Keys("n");
			Assert.Equal("2,0", Caret);
			Keys("n");
			Assert.Equal("0,0", Caret);
			// The second n wraps from the last match back to the first, and the status reports the
			// wrap.
			Assert.Equal("search hit BOTTOM, continuing at TOP", m_qHost.StatusText);
			Assert.Equal(new[] { "0:foo", "10:foo", "14:foo" }, SearchTags);
			Keys("N?bar<CR>");
			Assert.Equal("1,0", Caret);
		}

		[Fact]
		public void SearchOptionsComeFromTheCore()
		{
			Start("Foo\nfoo\n");
			Keys(":set noic<CR>/Foo<CR>");
			Assert.Equal("0,0", Caret);
			// With nowrapscan, n starting from the only match has nowhere to go, so it reports
			// E486.
			Keys(":set nows<CR>n");
			Assert.Equal("E486: Pattern not found: Foo", m_qHost.StatusText);
			Keys(":set ic nosmartcase<CR>n");
			Assert.Equal("1,0", Caret);
			Keys(":set nohls<CR>");
			Assert.Empty(SearchTags);
		}

		[Fact]
		public void StarSearchesTheWordUnderTheCursorAsAWholeWord()
		{
			Start("ab abc ab\n");
			Keys("*");
			// * skips "abc" because it matches whole words only, and lands on the "ab" at column
			// 7. # then goes back to 0.
			Assert.Equal("0,7", Caret);
			Keys("#");
			Assert.Equal("0,0", Caret);
		}

		[Fact]
		public void IncrementalSearchShowsTheMatchWhileTypingAndEscapeGoesBack()
		{
			Start("abc\nxyz\n");
			Keys("/xy");
			// The caret jumps to the match while the pattern is typed. Esc brings it back to where
			// it started and clears the highlight.
			Assert.Equal("1,0", Caret);
			Assert.Contains(m_qView.m_qClassifier.GetClassificationSpans(All[0]), s => s.Span.GetText() == "xy");
			Keys("<Esc>");
			Assert.Equal("0,0", Caret);
			Assert.Empty(m_qView.m_qClassifier.GetClassificationSpans(All[0]));
		}

		[Fact]
		public void OperatorTakesASearchAsItsMotion()
		{
			Start("abc def ghi\n");
			Keys("d/gh<CR>");
			Assert.Equal("ghi\n", Text);
		}

		[Fact]
		public void MarksRememberPositionsThatFollowEdits()
		{
			Start("one\ntwo\nthree\n");
			Keys("jlmaggOnew<Esc>'a");
			Assert.Equal("2,0", Caret);
			Keys("gg`a");
			Assert.Equal("2,1", Caret);
			Keys("``");
			Assert.Equal("0,0", Caret);
			Keys("'b");
			Assert.Equal("E20: Mark not set", m_qHost.StatusText);
		}

		[Fact]
		public void MarksAreMirroredAsBookmarksWhenThePreferenceIsOn()
		{
			Start("one\ntwo\n");
			Hub.Get().WritePreference(Preference.InsertVSMark, true);
			Keys("jma");
			Assert.Contains("Edit.ToggleBookmark", m_qHost.Commands);
			Assert.Equal(new[] { 1 }, m_qView.m_qBuffer.m_lBookmarks);
		}

		[Fact]
		public void FoldCommandsDriveTheOutlining()
		{
			Start("a\nb\nc\n");
			Keys("zfj");
			Assert.Equal("Edit.HideSelection", m_qHost.Commands.Last());
			Assert.Equal("a\nb", m_qView.m_lRegions.Single().Span.GetText());
			Assert.True(m_qView.m_lRegions.Single().m_bCollapsed);
			Keys("zo");
			Assert.False(m_qView.m_lRegions.Single().m_bCollapsed);
			Keys("zR");
			Keys("zd");
			// Skip(1) drops HideSelection, so what remains is what zo, zR and zd sent, in that
			// order.
			Assert.Equal(new[] { "Edit.ToggleOutliningExpansion", "Edit.ToggleAllOutlining", "Edit.StopHidingCurrent" },
				m_qHost.Commands.Skip(1).ToArray());
		}

		[Fact]
		public void WindowCommandsSplitMoveAndClose()
		{
			Start("a\n");
			Keys("<C-w>s");
			Assert.Equal("Window.Split", m_qHost.Commands.Last());
			Assert.NotNull(m_qHost.WindowOf(m_qView).m_qSecondary);
			Keys("<C-w>c");
			Assert.Null(m_qHost.WindowOf(m_qView).m_qSecondary);
			// Closing the last window closes the file.
			Keys("<C-w>c");
			Assert.Equal("File.Close", m_qHost.Commands.Last());
		}

		[Fact]
		public void ScrollingKeepsTheCursorOnTheScreen()
		{
			// The buffer holds the lines "1" to "100" with no final newline. <C-e> scrolls the top
			// line and drags the caret along to stay on screen.
			Start(string.Join("\n", Enumerable.Range(1, 100)));
			Keys("<C-e><C-e>");
			Assert.Equal(2, m_qView.m_nTopLine);
			Assert.Equal("2,0", Caret);
			Keys("<C-d>");
			Assert.Equal("12,0", Caret);
			Keys("zt");
			Assert.Equal(12, m_qView.m_nTopLine);
			Keys("L");
			Assert.Equal("31,0", Caret);
			Keys("<C-f>");
			Assert.Equal(32, m_qView.m_nTopLine);
		}

		[Theory]
		[InlineData(":3<CR>", "2,2", "")]
		[InlineData(":w<CR>", "0,0", "File.SaveSelectedItems")]
		[InlineData(":wq<CR>", "0,0", "File.SaveSelectedItems|File.Close")]
		[InlineData(":e other.txt<CR>", "0,0", "Edit.OpenFile other.txt")]
		public void ExCommandsRunOnEnter(string strKeys, string strCaret, string strCommands)
		{
			Start("a\nb\n  c\n");
			Keys(strKeys);
			Assert.Equal(strCaret, Caret);
			Assert.Equal(strCommands, string.Join("|", m_qHost.Commands));
		}

		[Fact]
		public unsafe void UnknownExCommandReportsAnErrorAndChangesNothing()
		{
			Start("abc\n");
			Keys(":frob<CR>");
			Assert.Equal("E492: Not an editor command: frob", m_qHost.StatusText);
			Assert.Equal("abc\n", Text);
			Keys(":set hlsearch?<CR>");
			// "set hlsearch?" shows the option's value in the status line without changing it.
			Assert.Equal("  hlsearch", m_qHost.StatusText);
			Keys(":set nosuch<CR>");
			Assert.Equal("E518: Unknown option: nosuch", m_qHost.StatusText);
			// None of these errors moves the core out of normal mode.
			Assert.Equal(ViMode.VI_MODE_NORMAL, Hub.Get().GetViMode());
		}
	}
}
