/*
 * Gives each text view a key processor that keeps a list of keys resolved from a fixed set of
 * characters. The list is built in the constructor and rebuilt whenever the input language
 * changes, until the view closes. While the emulation is enabled, typed text makes the processor
 * look up the hub's interceptor for its view once and cache it. Exceptions from every step go to
 * the shared exception handler instead of reaching the editor.
 */
using System;
using System.Collections.Generic;

using System.Windows.Input;

using Microsoft.VisualStudio.Text.Editor;

using CKTen_CSharpHelper;
using VSHub;

namespace ObtaNix
{

    public class ViEmuKeyProcessor : KeyProcessor
    {
        public ViEmuKeyProcessor(IWpfTextView qView)
        {
            // The list must exist before BuildInterceptedKeysList runs, because that method clears
            // it and then fills it.
            m_lstKeysIntercepted_NI = new List<KeyProcessHelper.InternalKey>();
            m_qView = qView;
            // Stays null until the first text input seen while the emulation is enabled.
            m_qInt = null;

            // Fills the list with 79 keys: 26 lower-case letters, 26 upper-case letters, 10 digits
            // and 17 punctuation characters.
            BuildInterceptedKeysList();

            // The handler is removed when the view closes, so the processor does not outlive it.
            InputLanguageManager.Current.InputLanguageChanged += OnInputLanguageChanged;
            // Unsubscribing by method group works because delegates for the same method on the
            // same instance compare equal.
            m_qView.Closed += (s, e) => InputLanguageManager.Current.InputLanguageChanged -= OnInputLanguageChanged;
        }       // ViEmuKeyProcessor

        /// <summary>
        /// Only acts while the emulation is enabled, and then only looks up the interceptor; the input is
        /// not marked handled.
        /// </summary>
        public override void TextInput(TextCompositionEventArgs args)
        {
            try
            {
                if ( Hub.Get().IsViEmuEnabled() )
                {
                    // Only the lookup happens here; base.TextInput is not called and args.Handled
                    // is not set.
                    this.TryRegister();
                    return;
                }
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        private void TryRegister()
        {
            // Caches the first non-null result, so later input skips the lookup; a null result is
            // retried on the next input.
            if ( m_qInt == null )
            {
                m_qInt = Hub.Get().FindInterceptor(m_qView);
            }
        }

        private void BuildInterceptedKeysList()
        {
            try
            {
                // Clearing first keeps each rebuild from appending a second copy of every key.
                m_lstKeysIntercepted_NI.Clear();

                #region Letters List

                // The loop ends once ch passes 'z', far below Char.MaxValue, so the increment
                // cannot wrap.
                for (Char ch = 'a'; ch <= 'z'; ch++)
                {
                    m_k = KeyProcessHelper.ResolveKey(ch);
                    m_lstKeysIntercepted_NI.Add(m_k);
                }

                for (Char ch = 'A'; ch <= 'Z'; ch++)
                {
                    m_k = KeyProcessHelper.ResolveKey(ch);
                    m_lstKeysIntercepted_NI.Add(m_k);
                }

                #endregion

                #region Numbers List

                // '1' to '9' come first and '0' is appended after them, so the digits sit in that
                // order in the list.
                for (Char ch = '1'; ch <= '9'; ch++)
                {
                    m_k = KeyProcessHelper.ResolveKey(ch);
                    m_lstKeysIntercepted_NI.Add(m_k);
                }

                // '0'
                m_k = KeyProcessHelper.ResolveKey('0');
                m_lstKeysIntercepted_NI.Add(m_k);

                #endregion

                #region Special Keys List

                // '/'
                m_k = KeyProcessHelper.ResolveKey('/');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '*'
                m_k = KeyProcessHelper.ResolveKey('*');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '+'
                m_k = KeyProcessHelper.ResolveKey('+');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '-'
                m_k = KeyProcessHelper.ResolveKey('-');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '('
                m_k = KeyProcessHelper.ResolveKey('(');
                m_lstKeysIntercepted_NI.Add(m_k);

                // ')'
                m_k = KeyProcessHelper.ResolveKey(')');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '['
                m_k = KeyProcessHelper.ResolveKey('[');
                m_lstKeysIntercepted_NI.Add(m_k);

                // ']'
                m_k = KeyProcessHelper.ResolveKey(']');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '{'
                m_k = KeyProcessHelper.ResolveKey('{');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '}'
                m_k = KeyProcessHelper.ResolveKey('}');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '\''
                m_k = KeyProcessHelper.ResolveKey('\'');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '"'
                m_k = KeyProcessHelper.ResolveKey('"');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '$'
                m_k = KeyProcessHelper.ResolveKey('$');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '^'
                m_k = KeyProcessHelper.ResolveKey('^');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '>'
                m_k = KeyProcessHelper.ResolveKey('>');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '<'
                m_k = KeyProcessHelper.ResolveKey('<');
                m_lstKeysIntercepted_NI.Add(m_k);

                // '.'
                m_k = KeyProcessHelper.ResolveKey('.');
                m_lstKeysIntercepted_NI.Add(m_k);

                #endregion

            }
            catch (Exception e)
            {
                // An exception partway through leaves the list holding only the keys resolved
                // before it.
                ExceptionHandling.HandleException(e);
            }

        }       // BuildInterceptedKeysList()

        private void OnInputLanguageChanged(Object sender, InputLanguageEventArgs args)
        {
            try
            {
                // Rebuilds from scratch under the new input language.
                BuildInterceptedKeysList();
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }       // OnInputLanguageChanged()

        private IWpfTextView        m_qView;
        private Interceptor         m_qInt;

        readonly private List<KeyProcessHelper.InternalKey> m_lstKeysIntercepted_NI;
        /// <summary>
        /// Scratch field reused by every ResolveKey step; after a build it still holds the key for
        /// '.'.
        /// </summary>
        private KeyProcessHelper.InternalKey m_k;

    }       // ViEmuKeyProcessor

}       // namespace ObtaNix
