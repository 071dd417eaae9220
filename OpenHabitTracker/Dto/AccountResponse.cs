/*
 * Carries an account's username, email and administrator flag together.
 */
namespace OpenHabitTracker.Dto;

public record AccountResponse(string Username, string Email, bool IsAdministrator);
