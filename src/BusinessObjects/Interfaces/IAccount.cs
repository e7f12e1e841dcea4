/*
 * Declares the account operations behind sign-in: credential checks, tenant lookup, registration
 * and activation, password changes and resets, and saved per-user data kept by type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanneDor.MELTANIA.Common;
using LanneDor.MELTANIA.ViewModels;

namespace LanneDor.MELTANIA.BusinessObjects.Interfaces
{
    public interface IAccount
    {
        User AuthenticateUser(AuthCreds model);
        UserAuth SignIn(User user);
        /// <summary>
        /// The result is nullable and awaited, so a tenant name may resolve to no company.
        /// </summary>
        Task<Guid?> GetMasterCompanyGuid(string tenant);
        bool RegisterUser(User model);
        User ValidateActivation(Guid activationCode);
        User UpdateUserPassword(Guid userGuid, string password, string confirmPassword, bool isPasswordResetRequired, bool isUnlockAccount);
        void ActivateUserAccount(Guid userGuid, bool isApproved);
        void ResetPassword(string userName);
        User ValidatePasswordReset(Guid resetCode);
        bool ChangePassword(User model);
        List<UserData> GetUserData(UserDataType userDataType);
        void SaveUserData(UserData userData);
        void DeleteUserData(UserDataType userDataType);
    }
}
