/*
 * Lists all accounts in a table and offers forms to create an account and to reset the password of
 * a non-administrator account. LoadAccounts fills both the full list and the resettable subset. It
 * runs first after the first render and again after each successful creation, so the table and the
 * reset dropdown pick up new accounts. CreateAccount and ResetPassword send the bound field values
 * to the account service and store the returned error lists. BuildRenderTree shows these lists as
 * alerts under the matching button; an empty list counts as success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.Dto;

namespace OpenHabitTracker.Blazor.Components
{
    public class AccountsComponent : ComponentBase
    {
        private IReadOnlyList<AccountResponse> _accounts = [];
        /// <summary>
        /// The loaded accounts without administrators. Only these appear in the reset dropdown, and
        /// the whole reset section is hidden when this list is empty. It is assigned only in
        /// LoadAccounts, together with _accounts, so it always matches the last loaded list.
        /// </summary>
        private List<AccountResponse> _resettableAccounts = [];

        private string _username = string.Empty;
        private string _email = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Errors from the last create attempt. They are kept apart from _resetErrors so each form
        /// shows only its own messages.
        /// </summary>
        private IReadOnlyList<string> _createErrors = [];

        /// <summary>
        /// The username chosen in the dropdown. An empty value means nothing is chosen, and the
        /// reset button stays disabled.
        /// </summary>
        private string _resetUsername = string.Empty;
        private string _resetPassword = string.Empty;
        private IReadOnlyList<string> _resetErrors = [];
        /// <summary>
        /// Set from every reset result, so a failed later attempt hides the success message of an
        /// earlier one.
        /// </summary>
        private bool _passwordReset;
        [Inject] private IStringLocalizer Loc { get; set; } = default!;
        [Inject] private IAccountService AccountService { get; set; } = default!;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // StateHasChanged is needed after loading because completing OnAfterRenderAsync
                // does not trigger a render on its own.
                await LoadAccounts();
                StateHasChanged();
            }
        }

        private async Task LoadAccounts()
        {
            _accounts = await AccountService.GetAccounts();
            // For example, three loaded accounts with one administrator give two entries in the
            // dropdown.
            _resettableAccounts = _accounts.Where(x => !x.IsAdministrator).ToList();
        }

        /// <summary>
        /// Creates an account.
        /// </summary>
        private async Task CreateAccount()
        {
            // The fields are sent as they are, with no local checks; every validation result comes
            // back in the error list.
            _createErrors = await AccountService.CreateAccount(_username, _email, _password);
            // The password is cleared whatever the result. Username and email are kept on failure,
            // so they can be corrected without being retyped.
            _password = string.Empty;

            if (_createErrors.Count == 0)
            {
                _username = string.Empty;
                _email = string.Empty;
                // The reload runs after a success so the new account appears in the table and,
                // unless it is an administrator, in the reset dropdown.
                await LoadAccounts();
            }
        }

        /// <summary>
        /// Resets the password of the selected account.
        /// </summary>
        private async Task ResetPassword()
        {
            // The selected username and the new password are sent together; the button is disabled
            // while no username is chosen.
            _resetErrors = await AccountService.ResetPassword(_resetUsername, _resetPassword);
            _passwordReset = _resetErrors.Count == 0;
            // The new password is cleared after both success and failure.
            _resetPassword = string.Empty;

            if (_passwordReset)
            {
                // Clearing the selection on success returns the dropdown to its blank option and
                // disables the button until another account is picked.
                _resetUsername = string.Empty;
            }
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "small");
            __builder.AddAttribute(1, "class", "d-block mt-3");
            __builder.AddContent(2, Loc["Accounts"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenElement(4, "table");
            __builder.AddAttribute(5, "class", "table table-sm small my-1");
            __builder.OpenElement(6, "thead");
            __builder.OpenElement(7, "tr");
            __builder.OpenElement(8, "th");
            __builder.AddAttribute(9, "scope", "col");
            __builder.AddContent(10, Loc["Username"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n            ");
            __builder.OpenElement(12, "th");
            __builder.AddAttribute(13, "scope", "col");
            __builder.AddContent(14, Loc["Email"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n    ");
            __builder.OpenElement(16, "tbody");
            // One row per loaded account, so an empty list leaves only the header row. The
            // sequence numbers repeat on each iteration because diffing matches frames by code
            // position.
            foreach (var account in _accounts)
            {
                __builder.OpenElement(17, "tr");
                __builder.OpenElement(18, "td");
                __builder.AddAttribute(19, "class", "text-break");
                __builder.AddContent(20, account.Username);
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "\n                ");
                __builder.OpenElement(22, "td");
                __builder.AddAttribute(23, "class", "text-break");
                __builder.AddContent(24, account.Email);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n\n");
            __builder.OpenElement(26, "small");
            __builder.AddAttribute(27, "class", "d-block mt-2");
            __builder.AddContent(28, Loc["Create account"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n\n");
            __builder.OpenElement(30, "input");
            __builder.AddAttribute(31, "id", "create-username");
            __builder.AddAttribute(32, "class", "form-control my-1");
            // The autocomplete hints ask the browser not to fill these inputs with saved
            // credentials, since they describe a different account.
            __builder.AddAttribute(33, "autocomplete", "off");
            __builder.AddAttribute(34, "placeholder", Loc["Username"]);
            __builder.AddAttribute(35, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_username));
            __builder.AddAttribute(36, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _username = __value, _username));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\n");
            __builder.OpenElement(38, "input");
            __builder.AddAttribute(39, "id", "create-email");
            __builder.AddAttribute(40, "class", "form-control my-1");
            __builder.AddAttribute(41, "type", "email");
            __builder.AddAttribute(42, "autocomplete", "off");
            __builder.AddAttribute(43, "placeholder", Loc["Email"]);
            __builder.AddAttribute(44, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_email));
            __builder.AddAttribute(45, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _email = __value, _email));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n");
            __builder.OpenElement(47, "input");
            __builder.AddAttribute(48, "id", "create-password");
            __builder.AddAttribute(49, "class", "form-control my-1");
            __builder.AddAttribute(50, "type", "password");
            __builder.AddAttribute(51, "autocomplete", "new-password");
            __builder.AddAttribute(52, "placeholder", Loc["Password"]);
            __builder.AddAttribute(53, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_password));
            __builder.AddAttribute(54, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _password = __value, _password));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n\n");
            __builder.OpenElement(56, "button");
            __builder.AddAttribute(57, "class", "btn btn-secondary w-100 my-1");
            // The callback targets this component, so it re-renders after CreateAccount finishes
            // and shows its errors or the reloaded table.
            __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateAccount));
            __builder.AddContent(59, Loc["Create account"]);
            __builder.CloseElement();

            // Each creation error is rendered as a separate alert directly below the create
            // button.
            foreach (var error in _createErrors)
            {
                __builder.OpenElement(60, "small");
                __builder.AddAttribute(61, "class", "d-block text-danger");
                __builder.AddAttribute(62, "role", "alert");
                __builder.AddContent(63, error);
                __builder.CloseElement();
            }

            // The reset section appears only when at least one non-administrator account is
            // loaded.
            if (_resettableAccounts.Count > 0)
            {
                __builder.OpenElement(64, "small");
                __builder.AddAttribute(65, "class", "d-block mt-2");
                __builder.AddContent(66, Loc["Reset password"]);
                __builder.CloseElement();
                __builder.OpenElement(67, "select");
                __builder.AddAttribute(68, "id", "reset-username");
                __builder.AddAttribute(69, "class", "form-select my-1");
                __builder.AddAttribute(70, "aria-label", Loc["Username"]);
                __builder.AddAttribute(71, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_resetUsername));
                __builder.AddAttribute(72, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _resetUsername = __value, _resetUsername));
                __builder.SetUpdatesAttributeName("value");
                // The blank first option stands for no selection and is what the select shows
                // while _resetUsername is empty.
                __builder.OpenElement(73, "option");
                __builder.AddAttribute(74, "value");
                __builder.CloseElement();
                foreach (var account in _resettableAccounts)
                {
                    __builder.OpenElement(75, "option");
                    // The option value is the username, so the binder stores that username in
                    // _resetUsername.
                    __builder.AddAttribute(76, "value", account.Username);
                    __builder.AddContent(77, account.Username);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(78, "\n    ");
                __builder.OpenElement(79, "input");
                __builder.AddAttribute(80, "id", "reset-password");
                __builder.AddAttribute(81, "class", "form-control my-1");
                __builder.AddAttribute(82, "type", "password");
                __builder.AddAttribute(83, "autocomplete", "new-password");
                __builder.AddAttribute(84, "placeholder", Loc["New password"]);
                __builder.AddAttribute(85, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_resetPassword));
                __builder.AddAttribute(86, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _resetPassword = __value, _resetPassword));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.OpenElement(87, "button");
                __builder.AddAttribute(88, "class", "btn btn-secondary w-100 my-1");
                __builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetPassword));
                // Recomputed on each render from the selection, so the button enables as soon as
                // an account is picked.
                __builder.AddAttribute(90, "disabled", string.IsNullOrEmpty(_resetUsername));
                __builder.AddContent(91, Loc["Reset password"]);
                __builder.CloseElement();

                foreach (var error in _resetErrors)
                {
                    __builder.OpenElement(92, "small");
                    __builder.AddAttribute(93, "class", "d-block text-danger");
                    __builder.AddAttribute(94, "role", "alert");
                    __builder.AddContent(95, error);
                    __builder.CloseElement();
                }

                // The status message appears only after a reset that returned no errors.
                if (_passwordReset)
                {
                    __builder.OpenElement(96, "small");
                    __builder.AddAttribute(97, "class", "d-block");
                    __builder.AddAttribute(98, "role", "status");
                    __builder.AddContent(99, Loc["Password reset. The devices of this account have to log in again."]);
                    __builder.CloseElement();
                }
            }
        }
    }
}
