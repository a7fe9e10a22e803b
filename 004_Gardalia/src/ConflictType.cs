/// <summary>
/// Values are fixed explicitly, so existing numbers must stay the same when members are added.
/// </summary>
public enum ConflictType : int
{
    Unknown = 0,
    Parent = 1,
    Name = 2,
    Content = 3,
    Type = 4,
    LocationClash = 5,		//Two different server files trying to be in the same location.
    SingleLocationClash = 6,	//Two different local files trying to be in the same location.
    DeleteLocationClash = 7,		//Client trying to delete a server file, but another is already using that location.
    TypeClash = 8,
    DuplicateTypeClash = 9,
    NamespaceTypeConflict = 10,
    DuplicatesForeverTypeConflict = 11
}
