/*
 * Login outcome codes; explicit int values keep each number fixed if members are reordered.
 */
namespace UOClone.Persistence;

public enum LoginResult : int
{
    Ok = 0,
    NewAccountCreated = 1,
    WrongPassword = 2,
}
