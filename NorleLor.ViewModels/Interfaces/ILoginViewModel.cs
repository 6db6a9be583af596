using System;
using NorleLor.ViewModels.CustomEventArgs;

namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Should be applied to the view model that logs a user in.
    /// </summary>
    public interface ILoginViewModel
    {
        event EventHandler ForgotPasswordHandler;

        event EventHandler ChangePasswordSuccessfulHandler;

        event EventHandler UpgradeHandler;

        event EventHandler UpgradeSuccessfulHandler;

        /// <summary>
        /// The only event here that carries data of its own.
        /// </summary>
        event EventHandler<LoginProEventArgs> LoginProHandler;

        /// <summary>
        /// Setup prepares the view model, and Clear resets it between uses.
        /// </summary>
        void Setup();

        /// <summary>
        /// These switch between the no-users state and the normal login state.
        /// </summary>
        void SetHasNoUsers();

        void SetLoginUser();

        void Clear();
    }
}
