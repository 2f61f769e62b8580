/*
 * Checks values passed to aggregate operations and throws BCException<T>, with a bilingual message
 * and the aggregate's ID, at the first check that fails. Most checks come as a pair of public
 * overloads, one taking a string identifier and one an InternationalString identifier, and both
 * hand off to a private Internal method that takes the identifier as object. WithIdentifier then
 * adds that identifier to the message in parentheses. Composite checks (info, info arrays,
 * durations, existence and closed state) call the single checks in a fixed order. The only shared
 * state is the static messages in the nested Translation class.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ALBELOR.Sys;
using static ALBELOR.Sys.InternationalString;

namespace ALBELOR.ES
{
    /// <summary>
    /// Every method is an extension method, so a check reads as value.AssertX(aggregateID). A
    /// passing check simply returns; the checks in this class that fail throw BCException of the
    /// aggregate's type.
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>
        /// [NotNull] tells nullable analysis that obj is non-null once the call returns, so callers
        /// need no second check. A null identifier is allowed and gives the message without a
        /// suffix.
        /// </summary>
        public static void AssertNotNull<T>([NotNull] this object obj, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertNotNullInternal(obj, aggregateID, identifier);
        }

        /// <summary>
        /// The check is the same as the string overload; the identifier stays an
        /// InternationalString and is added through WithIdentifier's first switch arm.
        /// </summary>
        public static void AssertNotNull<T>([NotNull] this object obj, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertNotNullInternal(obj, aggregateID, identifier);
        }

        /// <summary>
        /// Both public overloads come here with the identifier typed as object, and WithIdentifier
        /// chooses how to render it by its runtime type. A new identifier type therefore needs only
        /// a new switch arm there.
        /// </summary>
        private static void AssertNotNullInternal<T>([NotNull] this object obj, AggregateID<T> aggregateID, object identifier)
        {
            if (obj is null)
            {
                throw new BCException<T>(WithIdentifier(Translation.IsNull, identifier), aggregateID);
            }
        }

        #region AssertValidInfo
        public static void AssertValidInfo<T>(this AggregateID<T> aggregateID, [NotNull] IInfo info, string identifier = null)
        {
            AssertValidInfoInternal(aggregateID, info, identifier);
        }

        public static void AssertValidInfo<T>(this AggregateID<T> aggregateID, [NotNull] IInfo info, InternationalString identifier)
        {
            AssertValidInfoInternal(aggregateID, info, identifier);
        }

        /// <summary>
        /// The null check has to run first. It throws IsNull with the caller's identifier, whereas
        /// info.AssertValidInfo, which is defined outside this class, receives only the aggregate
        /// ID.
        /// </summary>
        private static void AssertValidInfoInternal<T>(this AggregateID<T> aggregateID, [NotNull] IInfo info, object identifier)
        {
            AssertNotNullInternal(info, aggregateID, identifier);
            info.AssertValidInfo(aggregateID);
        }
        #endregion

        #region AssertValidOptionalInfo
        public static void AssertValidOptionalInfo<T>(this AggregateID<T> aggregateID, IInfo info, string identifier = null)
        {
            AssertValidOptionalInfoInternal(aggregateID, info, identifier);
        }

        public static void AssertValidOptionalInfo<T>(this AggregateID<T> aggregateID, IInfo info, InternationalString identifier)
        {
            AssertValidOptionalInfoInternal(aggregateID, info, identifier);
        }

        /// <summary>
        /// A null info is accepted and the method returns without throwing; only an info that is
        /// present is validated.
        /// </summary>
        private static void AssertValidOptionalInfoInternal<T>(this AggregateID<T> aggregateID, IInfo info, object identifier)
        {
            if (info is not null)
            {
                info.AssertValidInfo(aggregateID);
            }
        }
        #endregion

        #region AssertValidInfoArray
        public static void AssertValidInfoArray<T>(this AggregateID<T> aggregateID, [NotNull] IInfo[] infos, int minInfoCount, string identifier = null)
        {
            AssertValidInfoArrayInternal(aggregateID, infos, minInfoCount, identifier);
        }

        public static void AssertValidInfoArray<T>(this AggregateID<T> aggregateID, [NotNull] IInfo[] infos, int minInfoCount, InternationalString identifier)
        {
            AssertValidInfoArrayInternal(aggregateID, infos, minInfoCount, identifier);
        }

        /// <summary>
        /// maxItemCount -1 turns off the upper bound, and a negative minInfoCount turns off the
        /// minimum as well. Each element is then checked through the string overload with no
        /// identifier, so a null element fails with the plain IsNull message. Example: with
        /// minInfoCount 2, an array of one item throws NotEnoughElements before any element is
        /// examined.
        /// </summary>
        private static void AssertValidInfoArrayInternal<T>(this AggregateID<T> aggregateID, [NotNull] IInfo[] infos, int minInfoCount, object identifier)
        {
            AssertNotNullAndCountOfItemsInternal(infos, aggregateID, identifier, minInfoCount, -1);
            // Elements are checked in array order, and the first invalid one throws, so the
            // elements after it are not visited.
            foreach (IInfo info in infos)
            {
                AssertValidInfo(aggregateID, info);
            }
        }
        #endregion

        #region AssertValidOptionalInfoArray
        public static void AssertValidOptionalInfoArray<T>(this AggregateID<T> aggregateID, IInfo[] infos, int minInfoCount, string identifier = null)
        {
            AssertValidOptionalInfoArrayInternal(aggregateID, infos, minInfoCount, identifier);
        }

        public static void AssertValidOptionalInfoArray<T>(this AggregateID<T> aggregateID, IInfo[] infos, int minInfoCount, InternationalString identifier)
        {
            AssertValidOptionalInfoArrayInternal(aggregateID, infos, minInfoCount, identifier);
        }

        private static void AssertValidOptionalInfoArrayInternal<T>(this AggregateID<T> aggregateID, IInfo[] infos, int minInfoCount, object identifier)
        {
            // Null means the whole list is absent, and it is accepted. An empty array is not null
            // and still has to meet minInfoCount, so with minInfoCount 1 an empty array throws
            // NotEnoughElements.
            if (infos is null)
            {
                return;
            }
            AssertNotNullAndCountOfItemsInternal(infos, aggregateID, identifier, minInfoCount, -1);
            foreach (IInfo info in infos)
            {
                AssertValidInfo(aggregateID, info);
            }
        }
        #endregion

        #region AssertNotNullOrEmpty (final LocalizableString)
        public static void AssertNotNullOrEmpty<T>([NotNull] this LocalizableString text, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertNotNullOrEmptyInternal(text, aggregateID, identifier);
        }

        public static void AssertNotNullOrEmpty<T>([NotNull] this LocalizableString text, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertNotNullOrEmptyInternal(text, aggregateID, identifier);
        }

        /// <summary>
        /// Three checks run in order, and the first failure throws. Text whose string conversion is
        /// null gives NoText, text with no entries gives NoTranslations, and an entry whose Value
        /// is null, empty or whitespace gives TranslationWithoutText.
        /// </summary>
        private static void AssertNotNullOrEmptyInternal<T>([NotNull] this LocalizableString text, AggregateID<T> aggregateID, object identifier)
        {
            // The comparison is on the result of LocalizableString's explicit conversion to
            // string, not on the reference itself.
            if ((string)text == null)
            {
                throw new BCException<T>(WithIdentifier(Translation.NoText, identifier), aggregateID);
            }

            // This check must come before the per-entry check. Any with a predicate returns false
            // on an empty sequence, so a text with no translations would otherwise pass.
            if (!text.Any())
            {
                throw new BCException<T>(WithIdentifier(Translation.NoTranslations, identifier), aggregateID);
            }

            // Example: entries with the values "Hello" and " " fail here, because the second value
            // is whitespace only.
            if (text.Any(l => string.IsNullOrWhiteSpace(l.Value)))
            {
                throw new BCException<T>(WithIdentifier(Translation.TranslationWithoutText, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotDefault<TEnum>
        public static void AssertNotDefault<T, TEnum>(this TEnum value, AggregateID<T> aggregateID, string identifier = null) where TEnum : struct, Enum
        {
            AssertNotDefaultInternal(value, aggregateID, identifier);
        }

        public static void AssertNotDefault<T, TEnum>(this TEnum value, AggregateID<T> aggregateID, InternationalString identifier) where TEnum : struct, Enum
        {
            AssertNotDefaultInternal(value, aggregateID, identifier);
        }

        /// <summary>
        /// default(TEnum) is the enum's zero value. Any value whose underlying number is 0 counts
        /// as no selection, whether or not the enum names a member for 0, and undefined non-zero
        /// values pass.
        /// </summary>
        private static void AssertNotDefaultInternal<T, TEnum>(this TEnum value, AggregateID<T> aggregateID, object identifier) where TEnum : struct, Enum
        {
            if (value.Equals(default(TEnum)))
            {
                throw new BCException<T>(WithIdentifier(Translation.NoSelectionMade, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotDefault (DateTimeOffset)
        public static void AssertNotDefault<T>(this DateTimeOffset date, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertNotDefaultInternal(date, aggregateID, identifier);
        }

        public static void AssertNotDefault<T>(this DateTimeOffset date, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertNotDefaultInternal(date, aggregateID, identifier);
        }

        /// <summary>
        /// Only the default value, DateTimeOffset.MinValue, counts as missing; every other instant
        /// passes.
        /// </summary>
        private static void AssertNotDefaultInternal<T>(this DateTimeOffset date, AggregateID<T> aggregateID, object identifier)
        {
            if (date == default)
            {
                throw new BCException<T>(WithIdentifier(Translation.NoDate, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotDefault (DateOnly)
        public static void AssertNotDefault<T>(this DateOnly date, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertNotDefaultInternal(date, aggregateID, identifier);
        }

        public static void AssertNotDefault<T>(this DateOnly date, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertNotDefaultInternal(date, aggregateID, identifier);
        }

        /// <summary>
        /// The default DateOnly equals DateOnly.MinValue, and that is the only value rejected.
        /// </summary>
        private static void AssertNotDefaultInternal<T>(this DateOnly date, AggregateID<T> aggregateID, object identifier)
        {
            if (date == default)
            {
                throw new BCException<T>(WithIdentifier(Translation.NoDate, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertValidTimeOfDay
        public static void AssertValidTimeOfDay<T>(this TimeSpan time, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertValidTimeOfDayInternal(time, aggregateID, identifier);
        }

        public static void AssertValidTimeOfDay<T>(this TimeSpan time, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertValidTimeOfDayInternal(time, aggregateID, identifier);
        }

        /// <summary>
        /// The accepted range is half-open, from zero up to but not including 24 hours. Example:
        /// 23:59:59 passes, exactly 24:00:00 throws TimeOfDayGreater24, and minus one minute throws
        /// TimeOfDayNegative.
        /// </summary>
        private static void AssertValidTimeOfDayInternal<T>(this TimeSpan time, AggregateID<T> aggregateID, object identifier)
        {
            if (time < TimeSpan.Zero)
            {
                throw new BCException<T>(WithIdentifier(Translation.TimeOfDayNegative, identifier), aggregateID);
            }
            if (time >= TimeSpan.FromHours(24))
            {
                throw new BCException<T>(WithIdentifier(Translation.TimeOfDayGreater24, identifier), aggregateID);
            }
        }

        #endregion

        #region AssertValidDuration
        public static void AssertValidDuration<T>(this TimeSpan duration, TimeSpan startTime, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertValidDurationInternal(duration, startTime, aggregateID, identifier);
        }

        public static void AssertValidDuration<T>(this TimeSpan duration, TimeSpan startTime, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertValidDurationInternal(duration, startTime, aggregateID, identifier);
        }

        /// <summary>
        /// A zero duration is rejected first, with the caller's identifier. The three time-of-day
        /// checks that follow pass no identifier, so their messages carry no suffix. The end,
        /// startTime + duration, must also be under 24 hours, so the span has to finish before
        /// midnight: a 22:00 start with 2h ends at 24:00 and throws, while 22:00 with 1h59m passes.
        /// A negative duration fails the second check.
        /// </summary>
        private static void AssertValidDurationInternal<T>(this TimeSpan duration, TimeSpan startTime, AggregateID<T> aggregateID, object identifier)
        {
            if (duration == default)
            {
                throw new BCException<T>(WithIdentifier(Translation.DurationDefault, identifier), aggregateID);
            }
            AssertValidTimeOfDay(startTime, aggregateID);
            AssertValidTimeOfDay(duration, aggregateID);
            // Both operands have already been checked to lie under 24 hours, so their sum stays
            // under 48 hours and cannot overflow TimeSpan.
            AssertValidTimeOfDay(startTime + duration, aggregateID);
        }
        #endregion

        #region AssertValidPrice
        public static void AssertValidPrice<T>(this decimal price, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertValidPriceInternal(price, aggregateID, identifier);
        }

        public static void AssertValidPrice<T>(this decimal price, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertValidPriceInternal(price, aggregateID, identifier);
        }

        /// <summary>
        /// Zero is a valid price; only values below zero throw.
        /// </summary>
        private static void AssertValidPriceInternal<T>(this decimal price, AggregateID<T> aggregateID, object identifier)
        {
            if (price < 0)
            {
                throw new BCException<T>(WithIdentifier(Translation.PriceNegative, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertValidQuantity
        public static void AssertValidQuantity<T>(this decimal quantity, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertValidQuantityInternal(quantity, aggregateID, identifier);
        }

        public static void AssertValidQuantity<T>(this decimal quantity, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertValidQuantityInternal(quantity, aggregateID, identifier);
        }

        /// <summary>
        /// A quantity must be strictly greater than zero. Example: 0 and -1 throw, while 0.5 passes
        /// in this decimal version.
        /// </summary>
        private static void AssertValidQuantityInternal<T>(this decimal quantity, AggregateID<T> aggregateID, object identifier)
        {
            if (quantity <= 0)
            {
                throw new BCException<T>(WithIdentifier(Translation.QuantityNegativeOrZero, identifier), aggregateID);
            }
        }

        public static void AssertValidQuantity<T>(this int quantity, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertValidQuantityInternal(quantity, aggregateID, identifier);
        }

        public static void AssertValidQuantity<T>(this int quantity, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertValidQuantityInternal(quantity, aggregateID, identifier);
        }

        /// <summary>
        /// The rule is the same strict one as in the decimal version, so 1 is the smallest int
        /// accepted.
        /// </summary>
        private static void AssertValidQuantityInternal<T>(this int quantity, AggregateID<T> aggregateID, object identifier)
        {
            if (quantity <= 0)
            {
                throw new BCException<T>(WithIdentifier(Translation.QuantityNegativeOrZero, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertPositive
        public static void AssertPositive<T>(this decimal number, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertPositiveInternal(number, aggregateID, identifier);
        }

        public static void AssertPositive<T>(this decimal number, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertPositiveInternal(number, aggregateID, identifier);
        }

        /// <summary>
        /// Zero passes here and only negative numbers throw, unlike AssertValidQuantity, which also
        /// rejects zero.
        /// </summary>
        private static void AssertPositiveInternal<T>(this decimal number, AggregateID<T> aggregateID, object identifier)
        {
            if (number < 0)
            {
                throw new BCException<T>(WithIdentifier(Translation.NumberMustBePositive, identifier), aggregateID);
            }
        }

        public static void AssertPositive<T>(this int number, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertPositiveInternal(number, aggregateID, identifier);
        }

        public static void AssertPositive<T>(this int number, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertPositiveInternal(number, aggregateID, identifier);
        }

        /// <summary>
        /// This is the same check for int: 0 passes and -1 throws.
        /// </summary>
        private static void AssertPositiveInternal<T>(this int number, AggregateID<T> aggregateID, object identifier)
        {
            if (number < 0)
            {
                throw new BCException<T>(WithIdentifier(Translation.NumberMustBePositive, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotNullOrEmpty (string)
        public static void AssertNotNullOrEmpty<T>([NotNull] this string s, AggregateID<T> aggregateID, string identifier = null)
        {
            AssertNotNullOrEmptyInternal(s, aggregateID, identifier);
        }

        public static void AssertNotNullOrEmpty<T>([NotNull] this string s, AggregateID<T> aggregateID, InternationalString identifier)
        {
            AssertNotNullOrEmptyInternal(s, aggregateID, identifier);
        }

        /// <summary>
        /// IsNullOrWhiteSpace rejects null, "" and whitespace-only input such as "  ", all with
        /// NoText. A non-empty string with whitespace around it passes unchanged.
        /// </summary>
        private static void AssertNotNullOrEmptyInternal<T>([NotNull] this string s, AggregateID<T> aggregateID, object identifier)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                throw new BCException<T>(WithIdentifier(Translation.NoText, identifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotNullOrEmpty (collection)
        public static void AssertNotNullOrEmpty<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, string collectionIdentifier = null)
        {
            AssertNotNullOrEmptyInternal(array, aggregateID, collectionIdentifier);
        }

        public static void AssertNotNullOrEmpty<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, InternationalString collectionIdentifier)
        {
            AssertNotNullOrEmptyInternal(array, aggregateID, collectionIdentifier);
        }

        /// <summary>
        /// Null is reported as IsNull and an empty array as NoElements, so the two cases can be
        /// told apart. The elements themselves are not examined, so an array holding only nulls
        /// passes.
        /// </summary>
        private static void AssertNotNullOrEmptyInternal<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, object collectionIdentifier)
        {
            if (array is null)
            {
                throw new BCException<U>(WithIdentifier(Translation.IsNull, collectionIdentifier), aggregateID);
            }
            if (array.Length == 0)
            {
                throw new BCException<U>(WithIdentifier(Translation.NoElements, collectionIdentifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotNullAndCountOfItems
        /// <summary>
        /// A value of -1 for either bound means that bound is not checked, so with both left at
        /// their defaults the call only rejects null.
        /// </summary>
        public static void AssertNotNullAndCountOfItems<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, string collectionIdentifier = null, int minItemCount = -1, int maxItemCount = -1)
        {
            AssertNotNullAndCountOfItemsInternal(array, aggregateID, collectionIdentifier, minItemCount, maxItemCount);
        }

        public static void AssertNotNullAndCountOfItems<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, InternationalString collectionIdentifier, int minItemCount = -1, int maxItemCount = -1)
        {
            AssertNotNullAndCountOfItemsInternal(array, aggregateID, collectionIdentifier, minItemCount, maxItemCount);
        }

        /// <summary>
        /// Any negative bound is ignored, not only -1. Example with minItemCount 1 and maxItemCount
        /// 3: length 0 throws NotEnoughElements, length 4 throws TooManyElements, and lengths 1 to
        /// 3 pass. The null check runs first, so Length is not read on a null array.
        /// </summary>
        private static void AssertNotNullAndCountOfItemsInternal<T, U>([NotNull] this T[] array, AggregateID<U> aggregateID, object collectionIdentifier, int minItemCount, int maxItemCount)
        {
            AssertNotNullInternal(array, aggregateID, collectionIdentifier);
            if (minItemCount >= 0 && array.Length < minItemCount)
            {
                throw new BCException<U>(WithIdentifier(Translation.NotEnoughElements, collectionIdentifier), aggregateID);
            }
            if (maxItemCount >= 0 && array.Length > maxItemCount)
            {
                throw new BCException<U>(WithIdentifier(Translation.TooManyElements, collectionIdentifier), aggregateID);
            }
        }
        #endregion

        #region AssertNotDefault
        public static void AssertNotDefault<T>(this AggregateID<T> id, string identifier = null)
        {
            AssertNotDefaultInternal(id, identifier);
        }

        public static void AssertNotDefault<T>(this AggregateID<T> id, InternationalString identifier)
        {
            AssertNotDefaultInternal(id, identifier);
        }

        /// <summary>
        /// The message names T through typeof(T).Name, so for a type called Order it reads "No
        /// OrderID specified". The exception carries the default id itself.
        /// </summary>
        private static void AssertNotDefaultInternal<T>(this AggregateID<T> id, object identifier)
        {
            if (id == default(AggregateID<T>))
            {
                throw new BCException<T>(WithIdentifier(Translation.IDIsDefault<T>(), identifier), id);
            }
        }

        public static void AssertNotDefault<T, U>(this AggregateID<T> id, AggregateID<U> aggregateID, string identifier = null)
        {
            AssertNotDefaultInternal(id, aggregateID, identifier);
        }

        public static void AssertNotDefault<T, U>(this AggregateID<T> id, AggregateID<U> aggregateID, InternationalString identifier)
        {
            AssertNotDefaultInternal(id, aggregateID, identifier);
        }

        /// <summary>
        /// This checks an ID of type T that is held by the aggregate identified by aggregateID.
        /// Both the message and the exception are built from U and aggregateID, so the text names
        /// U's type, not T's.
        /// </summary>
        private static void AssertNotDefaultInternal<T, U>(this AggregateID<T> id, AggregateID<U> aggregateID, object identifier)
        {
            if (id == default(AggregateID<T>))
            {
                throw new BCException<U>(WithIdentifier(Translation.IDIsDefault<U>(), identifier), aggregateID);
            }
        }
        #endregion

        #region general item assertions
        /// <summary>
        /// The checks run in a fixed order, and the first failure throws: a default ID, then a
        /// missing aggregate (isExisting false), then a closed one. The caller computes both flags.
        /// The ID check passes no identifier, and the existence and closed messages do not go
        /// through WithIdentifier.
        /// </summary>
        public static void AssertNotDefaultExistsAndNotClosed<T>(this AggregateID<T> aggregateID, bool isExisting, bool isClosed)
        {
            aggregateID.AssertNotDefault();
            isExisting.AssertExists(aggregateID);
            isClosed.AssertNotClosed(aggregateID);
        }

        /// <summary>
        /// This mirrors the check above with the existence rule inverted: an existing aggregate
        /// throws AlreadyExists. The default and closed checks are unchanged and run in the same
        /// order.
        /// </summary>
        public static void AssertNotDefaultDoesntExistAndNotClosed<T>(this AggregateID<T> aggregateID, bool isExisting, bool isClosed)
        {
            aggregateID.AssertNotDefault();
            isExisting.AssertDoesNotExists(aggregateID);
            isClosed.AssertNotClosed(aggregateID);
        }

        /// <summary>
        /// The bool receiver is the state under test. The message is built only from T's type name,
        /// for example "Order already closed", and has no identifier suffix.
        /// </summary>
        public static void AssertNotClosed<T>(this bool isClosed, AggregateID<T> aggregateID)
        {
            if (isClosed)
            {
                throw new BCException<T>(Translation.AlreadyClosed<T>(), aggregateID);
            }
        }

        public static void AssertExists<T>(this bool isExisting, AggregateID<T> aggregateID)
        {
            if (!isExisting)
            {
                throw new BCException<T>(Translation.DoesntExist<T>(), aggregateID);
            }
        }

        public static void AssertDoesNotExists<T>(this bool isExisting, AggregateID<T> aggregateID)
        {
            if (isExisting)
            {
                throw new BCException<T>(Translation.AlreadyExists<T>(), aggregateID);
            }
        }

        /// <summary>
        /// AssertEnabled and AssertNotEnabled below are exact opposites on the same flag, and each
        /// throws a message built from T's type name.
        /// </summary>
        public static void AssertEnabled<T>(this bool isEnabled, AggregateID<T> aggregateID)
        {
            if (!isEnabled)
            {
                throw new BCException<T>(Translation.NotEnabled<T>(), aggregateID);
            }
        }

        public static void AssertNotEnabled<T>(this bool isEnabled, AggregateID<T> aggregateID)
        {
            if (isEnabled)
            {
                throw new BCException<T>(Translation.AlreadyEnabled<T>(), aggregateID);
            }
        }
        #endregion

        #region identifier tooling
        /// <summary>
        /// The identifier is matched by its runtime type. An InternationalString is wrapped as " ("
        /// identifier ")" through PrependText and AppendText and then appended to text. A string
        /// gets the same wrapping by concatenation. Anything else, including null, returns text
        /// unchanged. Example: NoText with the identifier "Name" passes " (Name)" to AppendText.
        /// </summary>
        private static InternationalString WithIdentifier(InternationalString text, object identifier)
        {
            return identifier switch
            {
                InternationalString s => text.AppendText(s.PrependText(" (").AppendText(")")),
                string s => text.AppendText(" (" + s + ")"),
                _ => text
            };
        }
        #endregion

        /// <summary>
        /// The messages are InternationalString values made by T, whose first argument is the
        /// English text and whose second is the German text.
        /// </summary>
        private static class Translation
        {
            #region shared
            /// <summary>
            /// The :d format uses the short date pattern of the current culture at the moment the
            /// message is built, so both language texts show the date in that culture's format.
            /// </summary>
            public static InternationalString CourseDayBeforeStart(DateTime courseDay, DateTime courseStart)
            {
                return T($"Course day ({courseDay:d}) cannot be before course start date ({courseStart:d})", $"Kurstag ({courseDay:d}) kann nicht vorm Kursanfang ({courseStart:d}) liegen");
            }

            public static InternationalString CourseDayAfterEnd(DateTime courseDay, DateTime courseEnd)
            {
                return T($"Course day ({courseDay:d}) cannot be after course end date ({courseEnd:d})", $"Kurstag ({courseDay:d}) kann nicht nach dem Kursende ({courseEnd:d}) liegen");
            }

            /// <summary>
            /// The text is built fresh on each call from typeof(T).Name, which has no namespace;
            /// for a generic type the name includes an arity suffix such as List`1.
            /// </summary>
            public static InternationalString InfoNull<T>()
            {
                return InternationalString.T(typeof(T).Name + "Info is Null", typeof(T).Name + "Info ist Null");
            }

            public static InternationalString IDIsDefault<T>()
            {
                return InternationalString.T("No " + typeof(T).Name + "ID specified", "Keine " + typeof(T).Name + "ID angegeben");
            }

            public static InternationalString AlreadyClosed<T>()
            {
                return InternationalString.T(typeof(T).Name + " already closed", typeof(T).Name + " bereits geschlossen");
            }

            public static InternationalString DoesntExist<T>()
            {
                return InternationalString.T(typeof(T).Name + " does not exist", typeof(T).Name + " existiert nicht");
            }

            public static InternationalString AlreadyExists<T>()
            {
                return InternationalString.T(typeof(T).Name + " already exists", typeof(T).Name + " existiert bereits");
            }

            public static InternationalString NotEnabled<T>()
            {
                return InternationalString.T(typeof(T).Name + " is not enabled", typeof(T).Name + " ist nicht aktiv");
            }

            public static InternationalString AlreadyEnabled<T>()
            {
                return InternationalString.T(typeof(T).Name + " already enabled", typeof(T).Name + " ist bereits aktiv");
            }

            /// <summary>
            /// Static fields are initialized once, when Translation is first used, and every throw
            /// below passes these same instances to WithIdentifier or BCException.
            /// </summary>
            public static InternationalString NoText = T("Missing text", "Text fehlt");
            public static InternationalString NoTranslations = T("Missing translations", "Keine Übersetzungen");
            public static InternationalString TranslationWithoutText = T("Translation has no text", "Übersetzung hat keinen Text");

            public static InternationalString NoSelectionMade = T("Missing selection", "Auswahl fehlt");

            public static InternationalString NoDate = T("Missing date", "Datum fehlt");

            public static InternationalString TimeOfDayNegative = T("Time of day must not ne negative", "Tageszeit darf nicht negativ sein");
            public static InternationalString TimeOfDayGreater24 = T("Time of day must not be greater than 24 hours", "Tageszeit darf nicht größer als 24 Stunden sein");

            public static InternationalString DurationDefault = T("Missing duration", "Dauer fehlt");

            public static InternationalString PriceNegative = T("Price must not be negative", "Preis darf nicht negativ sein");

            /// <summary>
            /// QuantityNegativeOrZero backs the strict quantity checks, and NumberMustBePositive
            /// backs the AssertPositive checks, which let zero through.
            /// </summary>
            public static InternationalString QuantityNegativeOrZero = T("Quantity must not be negative or zero", "Menge darf nicht negativ oder null sein");
            public static InternationalString NumberMustBePositive = T("Number has to be positive", "Zahl muss positiv sein");

            public static InternationalString NoElements = T("Missing elements", "Elemente fehlen");
            public static InternationalString TooManyElements = T("Too many elements", "Zu viele Elemente");
            public static InternationalString NotEnoughElements = T("Not enough elements", "Nicht genügend Elemente");

            /// <summary>
            /// The plain null check and the array checks share this message; only the identifier
            /// suffix shows which argument was null.
            /// </summary>
            public static InternationalString IsNull = T("Object is null", "Objekt ist null");
            #endregion
        }
    }
}
