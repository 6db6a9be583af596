/*
 * Bindable question-and-answer item holding an id, the question text and the answer text. Each
 * setter raises OnPropertyChanged only when the new value differs from the stored one.
 */
using System;
using NorleLor.ViewModels.Base;

namespace NorleLor.ViewModels.ItemViewModels
{
    public class QuestionsItemViewModel : BaseViewModel
    {
        private Guid _id;
        public Guid Id
        {
            get => _id;
            set
            {
                if (Equals(_id, value))
                {
                    return;
                }

                _id = value;
                OnPropertyChanged();
            }
        }

        private string _question;
        public string Question
        {
            get => _question;
            set
            {
                if (string.Equals(_question, value))
                {
                    return;
                }

                _question = value;
                OnPropertyChanged();
            }
        }

        private string _answer;
        public string Answer
        {
            get => _answer;
            set
            {
                // The comparison is ordinal and case-sensitive, so a change of letter case alone
                // still notifies, and null and empty count as different.
                if (string.Equals(_answer, value))
                {
                    return;
                }
                _answer = value;
                OnPropertyChanged();
            }
        }
    }
}
