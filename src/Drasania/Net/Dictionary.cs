/*
 * Reads typed values from a string-keyed object dictionary, such as a parsed response, and reports
 * bad data as a BadResponseException that carries the offending key. The required reader throws
 * when the key is missing or null. The two optional readers return the caller's default in either
 * case, but still throw on a type mismatch.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	public class BadResponseException : Exception
	{
		public BadResponseException( string message, string key ) : base( message )
		{
			this.key = key;
		}

		public string key { get; private set; }
	}

	internal static class DictionaryExtensions
	{
		internal static T GetRequiredValue<T>( this IDictionary<string, object> dictionary, string key )
		{
			object value = null;
			if( dictionary.TryGetValue( key, out value ) ) {
				if( value == null ) {
					throw new BadResponseException( "Key '" + key + "' is not allowed to be null", key );
				}
				// The check matches the exact type or a subtype. A boxed long is not converted
				// when int is requested, so it throws.
				if( value is T ) {
					return (T)value;
				}
				string type = value.GetType().Name;
				throw new BadResponseException( "Expected '" + typeof(T) + "' in '" + key + "' , was '" + type + "' in the response", key );
			}
			throw new BadResponseException( "Key '" + key + "' is required in the response", key );
		}

		/// <summary>
		/// This overload is for value types and defaults to null, so callers can tell an absent key
		/// from a zero.
		/// </summary>
		internal static T? GetValue<T>( this IDictionary<string, object> dictionary, string key, T? defaultValue = null ) where T : struct
		{
			object value = null;
			if( dictionary.TryGetValue( key, out value ) ) {
				if( value == null ) {
					return defaultValue;
				}
				if( value is T ) {
					return (T)value;
				}
				string type = value.GetType().Name;
				throw new BadResponseException( "Expected '" + typeof(T) + "' in '" + key + "' , was '" + type + "' in the response", key );
			}
			return defaultValue;
		}

		/// <summary>
		/// Used for reference types, or for structs with a concrete fallback.
		/// </summary>
		internal static T GetValue<T>( this IDictionary<string, object> dictionary, string key, T defaultValue )
		{
			object value = null;
			if( dictionary.TryGetValue( key, out value ) ) {
				if( value == null ) {
					return defaultValue;
				}
				if( value is T ) {
					return (T)value;
				}
				string type = value.GetType().Name;
				throw new BadResponseException( "Expected '" + typeof(T) + "' in '" + key + "' , was '" + type + "' in the response", key );
			}
			return defaultValue;
		}
	}
}
