/*
 * Declares the integer-backed enumerations and the gHN interface of namespace g. Each gHN member
 * takes a Zm process snapshot and returns a nullable gHf, a nullable NY or a string. giB uses giT
 * to classify the protect of each memory region, and giR is a flags enum whose wider members
 * combine its lower bits.
 */
namespace g {
    using System;
    using System.Xml.XPath;
    
    
    public enum gHK : int {
        
        h = 0,
        
        d = 1,
		
		L = 2,
    }

	public interface gHN {

		System.Nullable<gHf> B(Zm processSnapshot);

		System.Nullable<gHf> w(Zm processSnapshot);

		System.Nullable<NY> C(Zm processSnapshot);

		string y(Zm processSnapshot);
	}
	
	public enum gHP : int {
		
		x = 0,
		
		w = 1,
		
		M = 2,
	}

	public enum gHc : int {
		
        F = 0,
		
		Q = 1,
		
		P = 2,
		
		N = 3,
		
		C = 4,
		
		W = 5,
		
		j = 6,
	}
	
	public enum gHi : int {
		
		W = 0,
		
		o = 1,
		
		e = 2,
		
		L = 3,
		
		d = 4,
		
		r = 5,
		
		X = 6,
		
		J = 7,
		
		y = 8,
		
		f = 9,
		
		K = 10,
		
		g = 11,
		
		b = 12,
		
		m = 13,
		
		t = 14,
		
		N = 15,
		
		V = 16,
		
		S = 17,
		
		p = 18,
		
		I = 19,
	}
	
	public enum gHw : int {
		
		g = 0,
		
		R = 1,
	}
	
	public enum gHx : int {
		
		x = 0,
		
		w = 1,
	}
	
	public enum ggQ : int {
		
		j = 0,
		
		a = 1,
		
		i = 2,
	}
	
	public enum giK : int {
		
		t = 0,
		
		U = 1,
		
		s = 2,
		
		N = 3,
		
		h = 4,
	}
	
    [System.FlagsAttribute()]
    public enum giR : int {
        
        S = 0,
        
        D = 1,
        
        /// <summary>
        /// 3 is D (1) together with bit 2, which has no member of its own.
        /// </summary>
        X = 3,
        
        /// <summary>
        /// 7 is D plus bits 2 and 4, so it includes X.
        /// </summary>
        K = 7,
        
        T = 8,
		
		l = 16,
		
		M = 32,
		
		R = 64,
		
		/// <summary>
		/// 120 is T | l | M | R (8 + 16 + 32 + 64).
		/// </summary>
		E = 120,
		
        C = 128,
		
		y = 256,
		
        Q = 512,
        
        p = 1024,
		
        i = 2048,
		
		A = 4096,
		
		/// <summary>
		/// 1663 is K | T | l | M | R | Q | p (7 + 8 + 16 + 32 + 64 + 512 + 1024), which is U plus
		/// R.
		/// </summary>
		F = 1663,
		
		/// <summary>
		/// 1599 is F without R (1663 - 64).
		/// </summary>
		U = 1599,
    }

	public enum giT : int {
		
        /// <summary>
        /// -1 lies below the contiguous 0 to 35 range of the other members.
        /// </summary>
        j = -1,
		
		U = 0,
		
		G = 1,
		
		I = 2,
		
		Y = 3,
		
		w = 4,
		
		S = 5,
		
		R = 6,
		
		n = 7,
		
		B = 8,
		
		e = 9,
		
		t = 10,
		
		O = 11,
		
		H = 12,
		
		F = 13,
		
		a = 14,
		
		D = 15,
		
		C = 16,
		
		L = 17,
		
		K = 18,
		
		M = 19,
		
		q = 20,
		
		P = 21,
		
		X = 22,

		V = 23,

		z = 24,
		
		Uj = 25,
		
		UU = 26,
		
		UG = 27,
		
		UI = 28,
		
		UY = 29,
		
		Uw = 30,
		
		US = 31,
		
		UR = 32,
		
		Un = 33,
		
		UB = 34,
		
		Ue = 35,
	}
}
