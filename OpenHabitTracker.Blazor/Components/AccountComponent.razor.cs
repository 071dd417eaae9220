/*
 * Shows the signed-in account and lets the user log out, change their own password or, as an
 * administrator, manage all accounts through the nested accounts component. The account is fetched
 * once, after the first render, so that first render shows only the logout button. The re-render
 * that follows shows either the username or a connection error, depending on whether the fetch
 * produced an account. ChangePassword and LogOut run from button clicks. The fields they set
 * (errors, success flag and busy flag) are read by BuildRenderTree on the render that follows each
 * handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Blazor.Components
{
    public class AccountComponent : ComponentBase
    {
        /// <summary>
        /// The password the user is currently using, entered to authorize a change of the password.
        /// </summary>
        private string _currentPassword = string.Empty;

        /// <summary>
        /// Holds the new password, which is compared with _confirmPassword before the service is
        /// called.
        /// </summary>
        private string _newPassword = string.Empty;
        private string _confirmPassword = string.Empty;
        /// <summary>
        /// Messages from the last change attempt, each shown as an alert; an empty list means the
        /// last attempt produced none.
        /// </summary>
        private IReadOnlyList<string> _errors = [];
        [Inject] private IStringLocalizer Loc { get; set; } = default!;
        [Inject] private IAccountService AccountService { get; set; } = default!;

        [Parameter] public EventCallback OnLoggedOut { get; set; }

        private OpenHabitTracker.Dto.AccountResponse? _account;
        /// <summary>
        /// _account is null both before the fetch and when the fetch returns null; this flag tells
        /// the two apart, so the connection error appears only after the fetch has finished.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set only when the last change attempt returned an empty error list; it drives the
        /// success status message.
        /// </summary>
        private bool _passwordChanged;
        /// <summary>
        /// True while the service call is pending; the button is rendered disabled then, so a
        /// second click during the wait does nothing.
        /// </summary>
        private bool _changing;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Loading waits for the first render so the page appears at once. StateHasChanged is
            // needed because finishing OnAfterRenderAsync does not by itself cause another render.
            if (firstRender)
            {
                _account = await AccountService.GetAccount();
                _loaded = true;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Changes the own password.
        /// </summary>
        private async Task ChangePassword()
        {
            // Cleared first, whichever branch runs, so a success message from an earlier attempt
            // disappears.
            _passwordChanged = false;

            // A mismatch is caught locally. For "abc" against "abd" the service is never called,
            // and a single localized error replaces any earlier ones.
            if (_newPassword != _confirmPassword)
            {
                _errors = [Loc["The new passwords do not match."].Value];
            }
            else
            {
                _changing = true;

                // The finally block re-enables the button even if the service call throws.
                try
                {
                    _errors = await AccountService.ChangePassword(_currentPassword, _newPassword);
                }
                finally
                {
                    _changing = false;
                }

                // Success is derived only from the service returning no errors.
                _passwordChanged = _errors.Count == 0;
            }

            // All three fields are emptied after both a mismatch and a service answer, so every
            // new attempt starts from blank inputs.
            _currentPassword = string.Empty;
            _newPassword = string.Empty;
            _confirmPassword = string.Empty;
        }

        /// <summary>
        /// Logs out the user.
        /// </summary>
        private async Task LogOut()
        {
            // The service logout completes before the parent is notified, so the parent's handler
            // runs after it.
            await AccountService.LogOut();
            await OnLoggedOut.InvokeAsync();
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "m-1");
            // There are three states: the username once an account is loaded, an alert when the
            // fetch finished without one, and nothing before the fetch ends.
            if (_account != null)
            {
                __builder.OpenElement(2, "small");
                __builder.AddAttribute(3, "class", "d-block text-break");
                __builder.AddContent(4, Loc["User"]);
                __builder.AddContent(5, ": ");
                __builder.AddContent(6, _account.Username);
                __builder.CloseElement();
            }
            else if (_loaded)
            {
                __builder.OpenElement(7, "small");
                __builder.AddAttribute(8, "class", "d-block text-danger");
                __builder.AddAttribute(9, "role", "alert");
                __builder.AddContent(10, Loc["Connection error"]);
                __builder.CloseElement();
            }

            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "class", "btn btn-primary w-100 my-1");
            // The callback is created with this component as receiver, so the component re-renders
            // after the handler finishes.
            __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LogOut));
            __builder.AddContent(14, Loc["Log out"]);
            __builder.CloseElement();

            // This pattern is false for null, so the password form stays hidden until an account
            // is loaded. Administrators get the accounts component below instead of this form.
            if (_account is { IsAdministrator: false })
            {
                __builder.OpenElement(15, "small");
                __builder.AddAttribute(16, "class", "d-block mt-2");
                __builder.AddContent(17, Loc["Change password"]);
                __builder.CloseElement();
                __builder.OpenElement(18, "input");
                __builder.AddAttribute(19, "id", "current-password");
                __builder.AddAttribute(20, "class", "form-control my-1");
                __builder.AddAttribute(21, "type", "password");
                __builder.AddAttribute(22, "autocomplete", "current-password");
                __builder.AddAttribute(23, "placeholder", Loc["Current password"]);
                // The value is written from the field, and the binder on onchange writes it back,
                // so the field updates when the browser raises change rather than on each
                // keystroke.
                __builder.AddAttribute(24, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_currentPassword));
                __builder.AddAttribute(25, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _currentPassword = __value, _currentPassword));
                // This marks value as changed by the browser itself, so the renderer keeps its
                // copy in sync with what the user typed.
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(26, "\n        ");
                __builder.OpenElement(27, "input");
                __builder.AddAttribute(28, "id", "new-password");
                __builder.AddAttribute(29, "class", "form-control my-1");
                __builder.AddAttribute(30, "type", "password");
                __builder.AddAttribute(31, "autocomplete", "new-password");
                __builder.AddAttribute(32, "placeholder", Loc["New password"]);
                __builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newPassword));
                __builder.AddAttribute(34, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _newPassword = __value, _newPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\n        ");
                __builder.OpenElement(36, "input");
                __builder.AddAttribute(37, "id", "confirm-password");
                __builder.AddAttribute(38, "class", "form-control my-1");
                __builder.AddAttribute(39, "type", "password");
                __builder.AddAttribute(40, "autocomplete", "new-password");
                __builder.AddAttribute(41, "placeholder", Loc["Repeat new password"]);
                __builder.AddAttribute(42, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_confirmPassword));
                __builder.AddAttribute(43, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _confirmPassword = __value, _confirmPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.OpenElement(44, "button");
                __builder.AddAttribute(45, "class", "btn btn-secondary w-100 my-1");
                __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ChangePassword));
                // Bound to _changing, which ChangePassword sets around its awaited service call.
                __builder.AddAttribute(47, "disabled", _changing);
                __builder.AddContent(48, Loc["Change password"]);
                __builder.CloseElement();

                // Each iteration reuses the same sequence numbers, because render diffing matches
                // frames by their position in code and not by loop index.
                foreach (var error in _errors)
                {
                    __builder.OpenElement(49, "small");
                    __builder.AddAttribute(50, "class", "d-block text-danger");
                    __builder.AddAttribute(51, "role", "alert");
                    __builder.AddContent(52, error);
                    __builder.CloseElement();
                }

                if (_passwordChanged)
                {
                    __builder.OpenElement(53, "small");
                    __builder.AddAttribute(54, "class", "d-block");
                    __builder.AddAttribute(55, "role", "status");
                    __builder.AddContent(56, Loc["Password changed. Your other devices have to log in again."]);
                    __builder.CloseElement();
                }
            }

            if (_account is { IsAdministrator: true })
            {
                __builder.OpenComponent<AccountsComponent>(57);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
    }
}
