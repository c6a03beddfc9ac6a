/*
 * Declares the access type values Public, Personal and ADGroupe, numbered 0 to 2.
 */
namespace Entities
{
	public enum EAccessType
	{
		Public = 0,
		Personal = 1,
		ADGroupe = 2
	};
    }
